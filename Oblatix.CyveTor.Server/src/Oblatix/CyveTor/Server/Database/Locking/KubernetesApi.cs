/*
 * Wraps the Kubernetes client to list pods across all namespaces, optionally filtered by an exact
 * pod name. The client is created lazily on first use, from in-cluster configuration inside a
 * cluster and from the kubeconfig file otherwise.
 */
using k8s;
using k8s.Models;

namespace Oblatix.CyveTor.Server.Database.Locking;

public class KubernetesApi : IKubernetesApi
{
    private readonly Lazy<IKubernetes> _lazyKubernetes = new(Create);

    private IKubernetes Kubernetes => _lazyKubernetes.Value;

    public async Task<V1PodList> ListPodsAsync(string? name, CancellationToken cancellationToken = default)
    {
        // A null name sends no field selector, so the call returns every pod in every namespace.
        var result = await Kubernetes.CoreV1.ListPodForAllNamespacesWithHttpMessagesAsync(fieldSelector: name == null ? null : $"metadata.name={name}", cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Body;
    }

    private static IKubernetes Create()
    {
        return new Kubernetes(KubernetesClientConfiguration.IsInCluster() ? KubernetesClientConfiguration.InClusterConfig() : KubernetesClientConfiguration.BuildConfigFromConfigFile());
    }
}

public interface IKubernetesApi
{
    Task<V1PodList> ListPodsAsync(string? name, CancellationToken cancellationToken = default);
}

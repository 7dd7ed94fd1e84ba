/*
 * Implements the database lock contract with the machine name serving as the pod identity.
 * CreateLock serializes that name into JSON, and IsLockOwnedByMe compares a stored value's pod
 * name with it, ignoring case. IsLockOwnerAliveAsync asks Kubernetes whether a pod with the stored
 * name exists in a phase other than Succeeded or Failed. A null lock value counts as neither owned
 * nor alive.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.Json;
using k8s.Models;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Database.Locking;

public class KubernetesDatabaseLockProvider : IDatabaseLockProvider
{
    private readonly IKubernetesApi _kubernetesApi;

    public bool IsLockOwnedByMe(string? value)
    {
        return value != null && LockBelongsToPod(CreateDto(value), Environment.MachineName);
    }

    public KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi)
    {
        _kubernetesApi = kubernetesApi;
    }

    public async Task<bool> IsLockOwnerAliveAsync(string? value, CancellationToken cancellationToken = default)
    {
        if (value == null)
        {
            return false;
        }
        var dto = CreateDto(value);
        var pods = await _kubernetesApi.ListPodsAsync(dto.PodName, cancellationToken).ConfigureAwait(false);
        // If no pod has that name, for example after it was deleted, the result is false.
        return pods.Items.Any(a => !a.Status.Phase.IsAnyOf("Succeeded", "Failed"));
    }

    public string CreateLock()
    {
        var dto = new KubernetesDatabaseLockDto
        {
            PodName = Environment.MachineName
        };
        return JsonConvert.SerializeObject(dto, JsonSettings.Default);
    }

    private bool LockBelongsToPod(KubernetesDatabaseLockDto dto, string podName)
    {
        return dto.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);
    }

    private KubernetesDatabaseLockDto CreateDto(string value)
    {
        return JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value)!;
    }
}

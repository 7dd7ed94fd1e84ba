/*
 * Serialized lock value that names the pod holding the database lock.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Database.Locking;

public class KubernetesDatabaseLockDto
{
    public string PodName { get; set; } = null!;
}

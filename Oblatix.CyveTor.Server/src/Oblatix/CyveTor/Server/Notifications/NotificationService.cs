namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// Notifications to users. The user service takes it; none of its members is used yet.
/// </summary>
public class NotificationService;

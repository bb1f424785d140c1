/*
 * Severity levels for log items; a higher number means a more severe state.
 */
namespace SSM.BusinessLayer.Enums
{
    public enum AlertSeverity
    {
        Normal = 0,
        Warning = 10,
        Critical = 20
    }
}

/*
 * Lists eight operations, from enabling and disabling to setting an expiry date.
 */
namespace ADReportingLib.Management
{
    public enum ActionType
    {
        Enable,
        Disable,
        Delete,
        Move,
        AddToGroup,
        RemoveFromGroup,
        RemoveFromAllGroups,
        SetExpiryDate
    }
}

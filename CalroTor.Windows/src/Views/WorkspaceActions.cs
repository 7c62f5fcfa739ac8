/*
 * Two enums of the account workspace: the phase of a local order payment check, and which button
 * of the sign-in, registration and password-reset form was pressed.
 */
namespace CalroTor.Windows.Views;

/// <summary>A new check starts in Checking; Finished makes the check's status win over the server's.</summary>
internal enum CheckPhase
{
    Checking,
    Paused,
    Failed,
    Expired,
    Finished
}

internal enum AuthenticationAction
{
    Submit,
    SendCode
}

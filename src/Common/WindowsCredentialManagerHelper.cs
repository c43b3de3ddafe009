namespace Common
{
    /// <summary>
    /// The client's access to the Windows Credential Manager.
    /// </summary>
    public class WindowsCredentialManagerHelper
    {
    }
}

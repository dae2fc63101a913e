/*
 * Runs work under another Windows account. The constructor logs the user on, duplicates the
 * resulting token at impersonation level, wraps the copy in a WindowsIdentity and starts
 * impersonating it, keeping the context and both token handles in fields. Dispose, called directly
 * or from the finalizer, undoes the impersonation first and then closes both handles, doing so at
 * most once. Callers construct it, do the work, then dispose it.
 */
namespace CalleLix.ZALDETOR.Security{
using System;
using System.Web;
using System.Security.Principal;
using System.Runtime.InteropServices;

public class Impersonator : IDisposable
{
    private enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3,
	}
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool LogonUser(string pszUsername, string pszDomain, string pszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);
    /// <summary>
    /// Makes Dispose a no-op after its first run, so an explicit Dispose followed by the finalizer
    /// does not undo or close twice.
    /// </summary>
    private bool _disposeCalled = false;
    ~Impersonator()
    {
        Dispose();
    }
    public void Dispose()
    {
        if (_disposeCalled) return;
        _disposeCalled = true;
        try
        {
            // Undo runs before the handles are closed so the thread returns to its own identity.
            // Errors are swallowed so the handles still get closed.
            if (_impersonatedUser != null) _impersonatedUser.Undo();
        }
        catch (Exception)
        {
        }
        try
        {
            if (pExistingTokenHandle != IntPtr.Zero)
            {
                CloseHandle(pExistingTokenHandle);
            }
            if (pDuplicateTokenHandle != IntPtr.Zero)
            {
                CloseHandle(pDuplicateTokenHandle);
            }
        }
        catch (Exception)
        {
        }
        System.GC.SuppressFinalize(this);
    }

    private WindowsImpersonationContext _impersonatedUser;
    private IntPtr pExistingTokenHandle = IntPtr.Zero;
    private IntPtr pDuplicateTokenHandle = IntPtr.Zero;

    public Impersonator(string domain, string userName, string password)
    {
        // An empty domain means a local account; a null domain is passed on unchanged.
        if (domain == "")
            domain = Environment.MachineName;
        string sErrorMsg = null;
        bool bLoginResult = LogonUser(userName, domain, password, 2, 0, ref pExistingTokenHandle);
        if (!bLoginResult)
        {

            // Read straight after the failed call, before any other call can overwrite the last
            // error.
            int nErrorCode = Marshal.GetLastWin32Error();
            sErrorMsg = "LogonUser() failed with error code: " + nErrorCode + "\r\n";
            throw new ZaldetorException("Error:" + sErrorMsg);
        }
        // Used only in the DuplicateToken failure message, to show which identity was running.
        sErrorMsg = sErrorMsg + "Before impersonation: " + WindowsIdentity.GetCurrent().Name + "\r\n";
        bool bImpersonalResult = DuplicateToken(pExistingTokenHandle, (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, ref pDuplicateTokenHandle);
        if (!bImpersonalResult)
        {
            int nErrorCode = Marshal.GetLastWin32Error();
            // The logon handle is closed and zeroed here because the constructor throws, so the
            // finalizer won't close it again.
            CloseHandle(pExistingTokenHandle);
            pExistingTokenHandle = IntPtr.Zero;
            sErrorMsg = sErrorMsg + "DuplicateToken() failed with error code: " + nErrorCode + "\r\n";
            throw new ZaldetorException("Error:" + sErrorMsg);
        }
        WindowsIdentity newId = new WindowsIdentity(pDuplicateTokenHandle);
        // Impersonation stays active on this thread until Dispose calls Undo.
        _impersonatedUser = newId.Impersonate();
    }
}
}

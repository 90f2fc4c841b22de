/*
 * Stores one secret per connection in the Windows Credential Manager through advapi32 calls, as a
 * generic credential whose target is CredentialPrefix plus the connection id written as 32 hex
 * digits. Secrets are written as UTF-16 bytes and read back by halving the stored byte count.
 * Every unmanaged buffer the class allocates or receives is released in a finally block, so a
 * failed write or read does not leave it allocated.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DriveConnector.Core;

public static class CredentialStore
{
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;

    /// <summary>
    /// Field order and sizes must match the native CREDENTIALW layout exactly; LastWritten holds
    /// the FILETIME as one 64-bit value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CredFree(nint buffer);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    public static void SaveSecret(Guid connectionId, string secret)
    {
        var target = Target(connectionId);
        var bytes = Encoding.Unicode.GetBytes(secret);
        // Pinning keeps the array from moving while CredWrite reads it through the raw pointer.
        var blob = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            // Local-machine persistence keeps the secret across this user's logons on this
            // computer; writing the same target again replaces the earlier secret.
            var cred = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = Marshal.StringToHGlobalUni(target),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob.AddrOfPinnedObject(),
                Persist = CredPersistLocalMachine,
                UserName = Marshal.StringToHGlobalUni("s3"),
            };
            try
            {
                if (!CredWrite(ref cred, 0))
                {
                    throw new InvalidOperationException($"Could not store credentials (0x{Marshal.GetLastWin32Error():X8}).");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(cred.TargetName);
                Marshal.FreeHGlobal(cred.UserName);
            }
        }
        finally
        {
            blob.Free();
        }
    }

    public static string? LoadSecret(Guid connectionId)
    {
        var target = Target(connectionId);
        // Any CredRead failure, including a missing entry, yields null, while an entry with no
        // blob yields an empty string.
        if (!CredRead(target, CredTypeGeneric, 0, out var ptr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlob == nint.Zero || cred.CredentialBlobSize == 0)
            {
                return string.Empty;
            }

            // Example: a 10-character secret is stored as 20 bytes, and 20 / 2 reads back 10
            // characters.
            return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(ptr);
        }
    }

    public static void DeleteSecret(Guid connectionId)
    {
        // The result is ignored, so deleting an absent secret does not throw.
        CredDelete(Target(connectionId), CredTypeGeneric, 0);
    }

    private static string Target(Guid id) => AppConstants.CredentialPrefix + id.ToString("N");
}

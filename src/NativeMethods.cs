using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Solrelio.Identity.Provisioner
{
	internal static class NativeMethods
	{
		private const int NERR_Success = 0, NERR_UserNotFound = 2221, NERR_UserExists = 2224, ERROR_MEMBER_IN_ALIAS = 1378;
		private const uint USER_PRIV_USER = 1, UF_SCRIPT = 0x1, UF_DONT_EXPIRE_PASSWD = 0x10000;
		private const int POLICY_CREATE_ACCOUNT = 0x10, POLICY_LOOKUP_NAMES = 0x800;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct USER_INFO_1 { public string usri1_name; public string usri1_password; public uint usri1_password_age; public uint usri1_priv; public string usri1_home_dir; public string usri1_comment; public uint usri1_flags; public string usri1_script_path; }
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct USER_INFO_1003 { public string usri1003_password; }
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LOCALGROUP_MEMBERS_INFO_3 { public string lgrmi3_domainandname; }
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LSA_UNICODE_STRING { public ushort Length; public ushort MaximumLength; [MarshalAs(UnmanagedType.LPWStr)] public string Buffer; }
		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_OBJECT_ATTRIBUTES { public int Length; public IntPtr RootDirectory; public IntPtr ObjectName; public uint Attributes; public IntPtr SecurityDescriptor; public IntPtr SecurityQualityOfService; }

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetUserAdd(string servername, int level, ref USER_INFO_1 buf, out int parm_err);
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetUserSetInfo(string servername, string username, int level, ref USER_INFO_1003 buf, out int parm_err);
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetUserDel(string servername, string username);
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetLocalGroupAddMembers(string servername, string groupname, int level, ref LOCALGROUP_MEMBERS_INFO_3 buf, int totalentries);
		[DllImport("advapi32.dll", EntryPoint = "LookupAccountSidW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref int cchName, StringBuilder domain, ref int cchDomain, out int use);
		[DllImport("advapi32.dll", EntryPoint = "LookupAccountNameW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref int cbSid, StringBuilder domain, ref int cchDomain, out int use);
		[DllImport("advapi32.dll")] private static extern int LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES attributes, int access, out IntPtr policy);
		[DllImport("advapi32.dll")] private static extern int LsaAddAccountRights(IntPtr policy, byte[] sid, LSA_UNICODE_STRING[] rights, int count);
		[DllImport("advapi32.dll")] private static extern int LsaClose(IntPtr policy);

		internal static bool IsAdministrator()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}

		internal static string GeneratePassword(int length)
		{
			const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", lower = "abcdefghijkmnopqrstuvwxyz", digits = "23456789", symbols = "!#%+-.:=?@_~";
			string all = upper + lower + digits + symbols;
			char[] password = new char[length];
			byte[] random = new byte[1];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				// Each character is drawn without modulo bias; a draw that misses a character class
				// required by the Windows complexity rule is thrown away and drawn again.
				do
				{
					for (int i = 0; i < length; i++)
					{
						do rng.GetBytes(random); while (random[0] >= 256 - 256 % all.Length);
						password[i] = all[random[0] % all.Length];
					}
				}
				while (!password.Any(upper.Contains) || !password.Any(lower.Contains) || !password.Any(digits.Contains) || !password.Any(symbols.Contains));
			}
			return new string(password);
		}

		internal static void CreateOrUpdateLocalUser(string name, string password)
		{
			USER_INFO_1 user = new USER_INFO_1 { usri1_name = name, usri1_password = password, usri1_priv = USER_PRIV_USER, usri1_flags = UF_SCRIPT | UF_DONT_EXPIRE_PASSWD };
			int parameter;
			int result = NetUserAdd(null, 1, ref user, out parameter);
			if (result == NERR_UserExists)
			{
				USER_INFO_1003 update = new USER_INFO_1003 { usri1003_password = password };
				result = NetUserSetInfo(null, name, 1003, ref update, out parameter);
			}
			if (result != NERR_Success) throw new Win32Exception(result);
		}

		internal static void AddToRemoteManagementUsers(string name)
		{
			// The group's name is localized, so it is looked up by its well-known SID.
			SecurityIdentifier groupSid = new SecurityIdentifier("S-1-5-32-580");
			byte[] sid = new byte[groupSid.BinaryLength];
			groupSid.GetBinaryForm(sid, 0);
			StringBuilder group = new StringBuilder(256), domain = new StringBuilder(256);
			int groupLength = group.Capacity, domainLength = domain.Capacity, use;
			if (!LookupAccountSid(null, sid, group, ref groupLength, domain, ref domainLength, out use)) throw new Win32Exception(Marshal.GetLastWin32Error());
			LOCALGROUP_MEMBERS_INFO_3 member = new LOCALGROUP_MEMBERS_INFO_3 { lgrmi3_domainandname = name };
			int result = NetLocalGroupAddMembers(null, group.ToString(), 3, ref member, 1);
			if (result != NERR_Success && result != ERROR_MEMBER_IN_ALIAS) throw new Win32Exception(result);
		}

		internal static void AddDenyInteractiveRights(string name)
		{
			byte[] sid = new byte[SecurityIdentifier.MaxBinaryLength];
			StringBuilder domain = new StringBuilder(256);
			int sidLength = sid.Length, domainLength = domain.Capacity, use;
			if (!LookupAccountName(null, name, sid, ref sidLength, domain, ref domainLength, out use)) throw new Win32Exception(Marshal.GetLastWin32Error());
			LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES)) };
			IntPtr policy;
			int status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policy);
			if (status != 0) throw new Win32Exception(status);
			try
			{
				LSA_UNICODE_STRING[] rights = new[] { "SeDenyInteractiveLogonRight", "SeDenyRemoteInteractiveLogonRight" }.Select(r => new LSA_UNICODE_STRING { Buffer = r, Length = (ushort)(r.Length * 2), MaximumLength = (ushort)(r.Length * 2 + 2) }).ToArray();
				status = LsaAddAccountRights(policy, sid, rights, rights.Length);
				if (status != 0) throw new Win32Exception(status);
			}
			finally { LsaClose(policy); }
		}

		internal static void DeleteLocalUser(string name)
		{
			int result = NetUserDel(null, name);
			if (result != NERR_Success && result != NERR_UserNotFound) throw new Win32Exception(result);
		}
	}
}

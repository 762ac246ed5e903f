using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace Solrelio.Identity.Provisioner.Tests
{
	// Runs against the appliance stand-in and the Windows stand-ins that the README's test command starts
	// and puts on PATH; it changes Mono's registry and LocalMachine stores and undoes what it changes.
	public class ProvisionerFormTests
	{
		private const string KeyPath = @"SOFTWARE\Solrelio\Solrelio-ID";
		private static readonly Type FormType = Type.GetType("Solrelio.Identity.Provisioner.ProvisionerForm, SolrelioIdProvisioner", true);
		private static readonly Uri Appliance = new Uri(Environment.GetEnvironmentVariable("SOLRELIO_APPLIANCE_URL"));
		private static readonly X509Certificate2 TrustCa = new X509Certificate2(File.ReadAllBytes(Environment.GetEnvironmentVariable("SOLRELIO_APPLIANCE_CA")));
		private static readonly string State = Environment.GetEnvironmentVariable("SOLRELIO_STUB_STATE");

		private static object Call(object form, string name, params object[] arguments)
		{
			try { return FormType.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(form, arguments); }
			catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
		}
		private static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }
		private static Form NewForm() { return (Form)Activator.CreateInstance(FormType); }
		private static string Log(Form form) { return Field<TextBox>(form, "log").Text; }
		private static string Accounts() { string path = Path.Combine(State, "accounts.txt"); return File.Exists(path) ? File.ReadAllText(path) : ""; }
		private static X509Certificate2 Find(StoreName store, string thumbprint) { return (X509Certificate2)Call(null, "FindCertificate", store, thumbprint ?? "", "SHA1"); }
		private static object Value(string name) { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath)) return key == null ? null : key.GetValue(name); }

		// The steps that InstallAsync runs between its checks and its closing message box.
		private static Form Install()
		{
			Form form = NewForm();
			Call(null, "AddCertificate", StoreName.Root, TrustCa);
			object authorization = Call(form, "AuthorizeByApi", Appliance, "admin", "Segredo#2026", TrustCa.Thumbprint);
			Call(form, "Provision", Appliance, Field<string>(authorization, "Code"), Field<string>(authorization, "Verifier"), TrustCa.Thumbprint, Field<string>(authorization, "ServerFingerprint"));
			return form;
		}

		// The steps that RemoveAsync runs. Windows deletes the station's key with its certificate; Mono keeps
		// its key pairs apart, so the test drops the one that certreq's stand-in imported.
		private static void Remove(Form form)
		{
			string thumbprint = (string)Value("ServerCertificateThumbprint");
			string modulus = Convert.ToBase64String(Find(StoreName.My, thumbprint).GetRSAPublicKey().ExportParameters(false).Modulus);
			try { Call(form, "RemoveProvisioning"); }
			finally { foreach (string file in Directory.GetFiles("/usr/share/.mono/keypairs")) if (File.ReadAllText(file).Contains(modulus)) File.Delete(file); }
			Assert.Null(Registry.LocalMachine.OpenSubKey(KeyPath));
			Assert.Null(Find(StoreName.My, thumbprint));
			Assert.Null(Find(StoreName.Root, TrustCa.Thumbprint));
			Assert.DoesNotContain("SolrelioIdentity", Accounts());
		}

		[Fact]
		public void StartShowsPackageAndStationState()
		{
			using (Form form = NewForm())
			{
				Field<TextBox>(form, "username").Text = "admin";
				Field<TextBox>(form, "password").Text = "Segredo#2026";
				Assert.Equal("https://", Field<TextBox>(form, "appliance").Text);
				Assert.StartsWith("Configuração de confiança ausente", Field<Label>(form, "packageStatus").Text);
				Assert.False(Field<Button>(form, "install").Enabled);
				Assert.False(Field<Button>(form, "remove").Enabled);
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath)) key.SetValue("Appliance", "https://solrelio.example:8443");
			try
			{
				using (Form form = NewForm())
				{
					Assert.Equal("● Estação configurada para https://solrelio.example:8443", Field<Label>(form, "stationStatus").Text);
					Assert.True(Field<Button>(form, "remove").Enabled);
				}
			}
			finally { Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false); }
		}

		[Fact]
		public void InstallEnrolsAndConfiguresTheStation()
		{
			using (Form form = Install())
			{
				string thumbprint = (string)Value("ServerCertificateThumbprint");
				try
				{
					Assert.Equal("https://" + Appliance.Authority, Value("Appliance"));
					Assert.Equal(5986, Value("WinRmPort"));
					Assert.Equal(TrustCa.Thumbprint, Value("TrustCaThumbprint"));
					Assert.Equal(TrustCa.Thumbprint, Value("CaCertificateThumbprint"));
					Assert.True(Find(StoreName.My, thumbprint).HasPrivateKey);
					Assert.Contains("user SolrelioIdentity\nmember SolrelioIdentity Remote Management Users\nright SolrelioIdentity SeDenyInteractiveLogonRight\nright SolrelioIdentity SeDenyRemoteInteractiveLogonRight\n", Accounts());
					Assert.Contains("$thumb='" + thumbprint + "'", File.ReadAllText(Path.Combine(State, "powershell.log")));
				}
				finally { Remove(form); }
			}
		}

		[Fact]
		public void RemovalUnenrolsAtTheApplianceAndCleansUp()
		{
			using (Form form = Install())
			{
				Remove(form);
				Assert.Contains("Revogando a matrícula no Solrelio...", Log(form));
				Assert.DoesNotContain("Aviso", Log(form));
			}
		}

		[Fact]
		public void AuthorizationRefusesWrongPasswordAndForeignServer()
		{
			string accounts = Accounts();
			using (Form form = NewForm())
			{
				Exception wrongPassword = Assert.Throws<InvalidOperationException>(() => Call(form, "AuthorizeByApi", Appliance, "admin", "errada", TrustCa.Thumbprint));
				Assert.Equal("Usuário ou senha inválidos.", wrongPassword.Message);
				ServicePointManager.FindServicePoint(Appliance).CloseConnectionGroup("");
				Exception foreign = Assert.Throws<InvalidOperationException>(() => Call(form, "AuthorizeByApi", Appliance, "admin", "Segredo#2026", "0123456789ABCDEF0123456789ABCDEF01234567"));
				Assert.StartsWith("O certificado HTTPS do Solrelio não foi emitido pela CA incorporada", foreign.Message);
			}
			Assert.Null(Registry.LocalMachine.OpenSubKey(KeyPath));
			Assert.Equal(accounts, Accounts());
		}

		[Fact]
		public void RemovalCleansUpOfflineAndFallsBackToTheWebGuiPin()
		{
			using (Form form = Install())
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true)) key.SetValue("Appliance", "https://localhost:1");
				Remove(form);
				Assert.Contains("Aviso: Falha ao notificar a API do Solrelio", Log(form));
			}
			using (Form form = Install())
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true)) key.DeleteValue("TrustCaThumbprint");
				Remove(form);
				Assert.Contains("Revogando a matrícula no Solrelio...", Log(form));
				Assert.DoesNotContain("Aviso", Log(form));
			}
		}
	}
}

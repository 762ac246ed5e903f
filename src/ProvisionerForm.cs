using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Solrelio.Identity.Provisioner
{
	/// <summary>
	/// Holds all UI state and every step of both workflows. Network and process work runs through
	/// Task.Run, and log messages from those threads are marshalled back to the UI through Append.
	/// </summary>
	internal sealed class ProvisionerForm : Form
	{
		private readonly TextBox appliance;
		private readonly TextBox username;
		private readonly TextBox password;
		private readonly TextBox log;
		private readonly Button install;
		private readonly Button remove;
		private readonly Label packageStatus;
		private readonly Label stationStatus;
		/// <summary>
		/// True while InstallAsync or RemoveAsync is running. UpdateActionState reads it to disable
		/// both buttons, so a second click cannot start overlapping store, registry or account
		/// changes.
		/// </summary>
		private bool busy;
		/// <summary>
		/// Set by RefreshStationState from whether the HKLM enrollment key exists at all. It is the
		/// only condition, besides busy, that enables the Remove button.
		/// </summary>
		private bool stationConfigured;
		/// <summary>
		/// Null when the executable carries no valid appended configuration; install then stays
		/// disabled and InstallAsync refuses to run.
		/// </summary>
		private readonly EmbeddedConfiguration packageConfiguration;

		public ProvisionerForm()
		{
			appliance = new TextBox();
			username = new TextBox();
			password = new TextBox();
			log = new TextBox();
			install = new Button();
			remove = new Button();
			packageStatus = new Label();
			stationStatus = new Label();
			// Loaded before the controls are filled, because the appliance box text and the
			// package status message below both depend on whether this is null.
			this.packageConfiguration = LoadEmbeddedConfiguration();
			this.Text = "Solrelio-ID Provisioner";
			// The extracted icon is disposed at the end of the using block, so a clone is assigned
			// to the form.
			using (Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
			{
				if (appIcon != null)
				{
					this.Icon = (Icon)appIcon.Clone();
				}
			}
			this.StartPosition = FormStartPosition.CenterScreen;
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.ClientSize = new Size(450, 398);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Font = new Font("Segoe UI", 9F);
			this.BackColor = Color.FromArgb(245, 247, 249);

			var header = new Panel { Location = new Point(0, 0), Size = new Size(450, 60), BackColor = Color.FromArgb(49, 47, 48), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
			var logo = new PictureBox { Location = new Point(14, 12), Size = new Size(120, 35), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = LoadLogo() };
			var title = new Label { Text = "SOLRELIO-ID PROVISIONER", Font = new Font("Segoe UI Semibold", 10F), ForeColor = Color.White, AutoSize = true, Location = new Point(150, 11) };
			var subtitle = new Label { Text = "Configuração segura da estação Windows", ForeColor = Color.FromArgb(205, 213, 220), AutoSize = true, Location = new Point(151, 33) };
			header.Controls.Add(logo); header.Controls.Add(title); header.Controls.Add(subtitle); this.Controls.Add(header);
			var applianceLabel = new Label { Text = "Endereço HTTPS do Solrelio", AutoSize = true, Location = new Point(20, 68) };
			appliance.Location = new Point(20, 87); appliance.Size = new Size(410, 23); appliance.BackColor = Color.White;
			// Without an embedded configuration the box starts at just the scheme, which
			// ApplianceReady and the install button logic still check.
			appliance.Text = this.packageConfiguration == null ? "https://" : this.packageConfiguration.ApplianceUrl;
			// Each of the three input boxes recomputes the button state on every keystroke.
			appliance.TextChanged += (s, e) => UpdateActionState();
			packageStatus.Location = new Point(20, 115); packageStatus.Size = new Size(410, 34); packageStatus.ForeColor = Color.FromArgb(110, 83, 0);
			packageStatus.Text = this.packageConfiguration == null ? "Configuração de confiança ausente. Baixe este Provisioner na GUI do Solrelio-ID." : "CA pública incorporada. A autorização será concluída diretamente pela API segura.";
			this.Controls.Add(applianceLabel); this.Controls.Add(appliance); this.Controls.Add(packageStatus);
			var userLabel = new Label { Text = "Administrador do Solrelio", AutoSize = true, Location = new Point(20, 151) };
			username.Location = new Point(20, 170); username.Size = new Size(198, 23); username.TextChanged += (s, e) => UpdateActionState();
			var passwordLabel = new Label { Text = "Senha", AutoSize = true, Location = new Point(232, 151) };
			password.Location = new Point(232, 170); password.Size = new Size(198, 23); password.UseSystemPasswordChar = true;
			password.TextChanged += (s, e) => UpdateActionState();
			this.Controls.Add(userLabel); this.Controls.Add(username); this.Controls.Add(passwordLabel); this.Controls.Add(password);
			install.Text = "Autorizar e configurar"; install.Location = new Point(20, 205); install.Size = new Size(198, 34); install.BackColor = Color.FromArgb(23, 105, 170); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; install.FlatAppearance.BorderSize = 0;
			// The handler is an async lambda on an event; InstallAsync catches its own exceptions
			// so nothing escapes into the message loop.
			install.Click += async (s, e) => await InstallAsync();
			this.Controls.Add(install);
			remove.Text = "Remover configuração"; remove.Location = new Point(232, 205); remove.Size = new Size(198, 34); remove.FlatStyle = FlatStyle.Flat;
			remove.Click += async (s, e) => await RemoveAsync();
			this.Controls.Add(remove);
			log.Location = new Point(20, 249); log.Size = new Size(410, 74); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.BackColor = Color.White; log.Font = new Font("Consolas", 8.25F); this.Controls.Add(log);
			stationStatus.Location = new Point(20, 329); stationStatus.Size = new Size(410, 19); stationStatus.Font = new Font("Segoe UI Semibold", 8.5F); this.Controls.Add(stationStatus);
			var footer = new Label { Text = $"2016–{DateTime.Now.Year} - Copyright - Solrelio Tecnologia EPP - Powered by SOLRELIO.", ForeColor = Color.FromArgb(105, 115, 124), Font = new Font("Segoe UI", 6.75F), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(10, 370), Size = new Size(430, 18) };
			this.Controls.Add(footer);
			// Runs after every control exists. It may replace the appliance text with the address
			// stored by an earlier enrollment, so a registered address takes precedence over the
			// embedded one.
			RefreshStationState();
			Shown += (s, e) => Append("Pronto. Executando com privilégios administrativos.");
		}

		/// <summary>
		/// Returns null when the manifest resource is absent, which leaves the logo box empty. The
		/// image is copied into a new Bitmap because an Image created from a stream needs that
		/// stream for its lifetime, and this stream is closed on return.
		/// </summary>
		private static Image LoadLogo()
		{
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolrelioIdProvisioner.Logo"))
			{
				if (s == null) return null;
				using (Image source = Image.FromStream(s))
				{
					return new Bitmap(source);
				}
			}
		}
		/// <summary>
		/// ApplianceUrl holds only scheme, host and port. CaPem is the PEM text of the CA that the
		/// server certificate must chain to.
		/// </summary>
		private sealed class EmbeddedConfiguration { internal string ApplianceUrl; internal string CaPem; }
		/// <summary>
		/// Code and ServerFingerprint come from the authorization response. Verifier is the locally
		/// generated secret whose hash was sent as the challenge; it is revealed only in the later
		/// enrollment request.
		/// </summary>
		private sealed class ApiAuthorization { internal string Code; internal string Verifier; internal string ServerFingerprint; }

		/// <summary>
		/// Reads a configuration block appended to this executable. The file ends with a 44-byte
		/// trailer: a 32-byte SHA-256 of the payload, a 4-byte big-endian payload length and an
		/// 8-byte ASCII marker. The payload sits directly before the trailer and holds a 4-byte
		/// magic, a length-prefixed UTF-8 URL and a length-prefixed PEM CA. Any mismatch, bound
		/// violation or exception yields null rather than a partial result.
		/// </summary>
		private static EmbeddedConfiguration LoadEmbeddedConfiguration()
		{
			byte[] marker = Encoding.ASCII.GetBytes("KIDCFG01");
			try
			{
				using (FileStream stream = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// 44 = 32 hash bytes + 4 length bytes + 8 marker bytes.
					if (stream.Length < 44) return null;
					stream.Seek(-44, SeekOrigin.End);
					byte[] expectedHash = new byte[32]; if (stream.Read(expectedHash, 0, expectedHash.Length) != expectedHash.Length) return null;
					byte[] lengthBytes = new byte[4]; if (stream.Read(lengthBytes, 0, lengthBytes.Length) != lengthBytes.Length) return null;
					byte[] readMarker = new byte[marker.Length];
					if (stream.Read(readMarker, 0, readMarker.Length) != readMarker.Length || !ConstantTimeEquals(marker, readMarker)) return null;
					int length = ReadNetworkInt32(lengthBytes, 0);
					// The length must fall between 16 and 65536 and fit in front of the trailer. A
					// high-bit length comes back from ReadNetworkInt32 as -1 and fails the lower
					// bound.
					if (length < 16 || length > 65536 || length > stream.Length - 44L) return null;
					byte[] payload = new byte[length];
					// For a 1000-byte payload this seeks to 1044 bytes before the end, which is
					// the first payload byte.
					stream.Seek(-44 - length, SeekOrigin.End);
					if (stream.Read(payload, 0, payload.Length) != payload.Length) return null;
					byte[] actualHash;
					using (SHA256 sha = SHA256.Create()) actualHash = sha.ComputeHash(payload);
					// The payload is only parsed after its hash matches the one in the trailer.
					if (!ConstantTimeEquals(expectedHash, actualHash)) return null;
					int offset = 0;
					// 12 bytes is the smallest size that holds the magic plus both 4-byte length
					// fields.
					if (payload.Length < 12 || Encoding.ASCII.GetString(payload, 0, 4) != "KID1") return null;
					offset += 4;
					int urlLength = ReadNetworkInt32(payload, offset); offset += 4;
					// The extra 4 reserves room for the CA length field that must follow the URL.
					if (urlLength < 8 || urlLength > 2048 || offset + urlLength + 4 > payload.Length) return null;
					string appliance = Encoding.UTF8.GetString(payload, offset, urlLength); offset += urlLength;
					int caLength = ReadNetworkInt32(payload, offset); offset += 4;
					// The CA must run exactly to the payload's end, so trailing bytes make the
					// whole configuration invalid.
					if (caLength < 128 || caLength > 61440 || offset + caLength != payload.Length) return null;
					string caPem = Encoding.ASCII.GetString(payload, offset, caLength);
					Uri uri; if (!Uri.TryCreate(appliance, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
					// The PEM bytes are parsed as a certificate; malformed text throws and falls
					// into the catch, returning null.
					X509Certificate2 ca = new X509Certificate2(Encoding.ASCII.GetBytes(caPem));
					X509BasicConstraintsExtension basic = ca.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
					// The embedded certificate must carry basic constraints marked as a CA and be
					// inside its validity window by local clock.
					if (basic == null || !basic.CertificateAuthority || DateTime.Now < ca.NotBefore || DateTime.Now > ca.NotAfter) return null;
					return new EmbeddedConfiguration { ApplianceUrl = uri.GetLeftPart(UriPartial.Authority), CaPem = caPem };
				}
			}
			catch { return null; }
		}

		/// <summary>
		/// Big-endian decode: bytes 00 00 01 00 give 256. It returns -1 for a null array, an
		/// out-of-range offset, or a value above int.MaxValue such as 0x80000000, and every
		/// caller's lower-bound check rejects -1.
		/// </summary>
		private static int ReadNetworkInt32(byte[] value, int offset)
		{
			if (value == null || offset < 0 || offset + 4 > value.Length) return -1;
			uint raw = ((uint)value[offset] << 24) | ((uint)value[offset + 1] << 16) | ((uint)value[offset + 2] << 8) | value[offset + 3];
			return raw > int.MaxValue ? -1 : (int)raw;
		}
		/// <summary>
		/// Walks up to the longer length without an early exit. A length difference is folded into
		/// diff, so arrays of different length never match even when the shorter is a prefix. A
		/// null on either side gives false.
		/// </summary>
		private static bool ConstantTimeEquals(byte[] left, byte[] right)
		{
			if (left == null || right == null) return false;
			int diff = left.Length ^ right.Length;
			int max = Math.Max(left.Length, right.Length);
			for (int i = 0; i < max; i++)
			{
				byte a = i < left.Length ? left[i] : (byte)0;
				byte b = i < right.Length ? right[i] : (byte)0;
				diff |= a ^ b;
			}
			return diff == 0;
		}

		/// <summary>
		/// Derives stationConfigured from the existence of the HKLM key. It shows the stored
		/// appliance address, when present, both in the input box and in the status line, then
		/// re-evaluates the buttons.
		/// </summary>
		private void RefreshStationState()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Solrelio\Solrelio-ID"))
			{
				stationConfigured = key != null;
				string configuredAppliance = key == null ? "" : Convert.ToString(key.GetValue("Appliance", ""));
				// A key without an Appliance value leaves the user's current text alone.
				if (!string.IsNullOrWhiteSpace(configuredAppliance)) appliance.Text = configuredAppliance;
				stationStatus.Text = stationConfigured ? "● Estação configurada" + (string.IsNullOrWhiteSpace(configuredAppliance) ? "" : " para " + configuredAppliance) : "○ Estação ainda não configurada";
				stationStatus.ForeColor = stationConfigured ? Color.FromArgb(28, 113, 62) : Color.FromArgb(105, 115, 124);
			}
			UpdateActionState();
		}

		/// <summary>
		/// True only for an absolute https URI with a non-blank host; the install button depends on
		/// it.
		/// </summary>
		private bool ApplianceReady()
		{
			Uri uri;
			return Uri.TryCreate(appliance.Text.Trim(), UriKind.Absolute, out uri)
				&& string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
				&& !string.IsNullOrWhiteSpace(uri.Host);
		}

		private void UpdateActionState()
		{
			// Install needs an embedded configuration, a ready address, a non-blank username and
			// any non-empty password; whitespace-only passwords are allowed.
			install.Enabled = !busy && packageConfiguration != null && ApplianceReady() && !string.IsNullOrWhiteSpace(username.Text) && password.TextLength > 0;
			remove.Enabled = !busy && stationConfigured;
			UseWaitCursor = busy;
		}

		/// <summary>
		/// Whole seconds since the Unix epoch in UTC, truncated toward zero; used as the signed
		/// timestamp of the unenrollment request.
		/// </summary>
		private static long UnixNow()
		{
			return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// Runs the full installation. It validates the address, disables the UI, embeds trust in
		/// the Root store, authorizes against the API and then provisions. Every failure is logged
		/// and shown in a dialog, and the finally block always re-enables the UI.
		/// </summary>
		private async Task InstallAsync()
		{
			Uri baseUri;
			// The address is re-checked here because the button state could be stale by the time
			// of the click.
			if (!Uri.TryCreate(appliance.Text.Trim(), UriKind.Absolute, out baseUri) || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
			{
				MessageBox.Show("Informe um endereço HTTPS válido para o Solrelio.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			SetBusy(true);
			log.Clear();
			string administrator = username.Text.Trim();
			string administratorPassword = password.Text;
			// The password box is emptied before any network work, so the secret is gone from the
			// UI even when a later step fails.
			password.Clear();
			try
			{
				// The admin check comes before any change to certificate stores or the registry,
				// since all of them target LocalMachine.
				if (!NativeMethods.IsAdministrator()) throw new InvalidOperationException("Execute o Provisioner com privilégios administrativos.");
				if (this.packageConfiguration == null) throw new InvalidOperationException("Baixe um Provisioner configurado diretamente na GUI do Solrelio-ID.");
				X509Certificate2 trustCa = new X509Certificate2(Encoding.ASCII.GetBytes(this.packageConfiguration.CaPem));
				// The embedded CA goes into the machine Root store before the first request, so
				// the chain built for the server certificate can end at it; PostTrustedJson then
				// requires that exact root.
				AddCertificate(StoreName.Root, trustCa);
				// The API call runs on the thread pool to keep the form responsive; Append
				// marshals its messages back.
				ApiAuthorization authorization = await Task.Run(() => AuthorizeByApi(baseUri, administrator, administratorPassword, trustCa.Thumbprint));
				administratorPassword = null;
				// The CA's SHA-1 thumbprint pins the TLS root for the enrollment call. The server
				// fingerprint is stored for later pinned calls.
				await Task.Run(() => Provision(baseUri, authorization.Code, authorization.Verifier, trustCa.Thumbprint, authorization.ServerFingerprint));
				// Picks up the registry key written by Provision, which switches the status line
				// and enables Remove.
				RefreshStationState();
				packageStatus.Text = "Autorização consumida com segurança. Nenhum manifesto ou credencial foi salvo no disco.";
				packageStatus.ForeColor = Color.FromArgb(28, 113, 62);
				Append("Concluído. A estação está pronta para identificação automática.");
				MessageBox.Show("A configuração do Solrelio-ID foi concluída.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex) { Append("ERRO: " + ex.Message); MessageBox.Show(ex.Message, "Falha na configuração", MessageBoxButtons.OK, MessageBoxIcon.Error); }
			finally { administratorPassword = null; SetBusy(false); }
		}

		/// <summary>
		/// Asks for confirmation, then runs RemoveProvisioning off the UI thread. Failures are
		/// reported the same way as in InstallAsync.
		/// </summary>
		private async Task RemoveAsync()
		{
			if (MessageBox.Show("Remover a configuração do Solrelio-ID desta estação?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			SetBusy(true); log.Clear();
			try
			{
				if (!NativeMethods.IsAdministrator()) throw new InvalidOperationException("Execute o Provisioner com privilégios administrativos.");
				await Task.Run(() => RemoveProvisioning());
				RefreshStationState();
				Append("CA, certificados, políticas, firewall e conta técnica removidos.");
				MessageBox.Show("A configuração do Solrelio-ID foi removida.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex) { Append("ERRO: " + ex.Message); MessageBox.Show(ex.Message, "Falha na remoção", MessageBoxButtons.OK, MessageBoxIcon.Error); }
			finally { SetBusy(false); }
		}

		/// <summary>
		/// Every busy change goes through here so the buttons and wait cursor always follow the
		/// flag.
		/// </summary>
		private void SetBusy(bool busy) { this.busy = busy; UpdateActionState(); }

		/// <summary>
		/// Runs on a worker thread. It sends the credentials, host names and the SHA-256 challenge
		/// of a fresh verifier, then checks the response before returning it with the verifier for
		/// Provision.
		/// </summary>
		private ApiAuthorization AuthorizeByApi(Uri baseUri, string administrator, string administratorPassword, string trustCaThumbprint)
		{
			string hostname = Environment.MachineName.ToLowerInvariant();
			string fqdn = GetFqdn().ToLowerInvariant();
			// 32 random bytes give a 43-character base64url verifier. The challenge is
			// base64url(SHA-256(verifier as ASCII)).
			string verifier = RandomBase64Url(32);
			string challenge;
			using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
			Append("Autenticando o administrador pela API protegida pela CA incorporada...");
			// MaxJsonLength limits both the serialized request and the response accepted by
			// Deserialize.
			JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32768 };
			string body = serializer.Serialize(new Dictionary<string, object>
			{
				{ "username", administrator },
				{ "password", administratorPassword },
				{ "hostname", hostname },
				{ "fqdn", fqdn },
				{ "codeChallenge", challenge }
			});
			Uri endpoint = new Uri(baseUri.ToString().TrimEnd('/') + "/solrelio_id_api_authorize.php");
			string response = PostTrustedJson(endpoint, body, trustCaThumbprint);
			// Drops this method's reference to the serialized credentials once they have been
			// sent.
			body = null;
			Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(response);
			// Anything other than a boolean true in "ok", including a missing key or a string
			// "true", is reported as bad credentials.
			if (!data.ContainsKey("ok") || !(data["ok"] is bool) || !(bool)data["ok"]) throw new InvalidOperationException("Usuário ou senha inválidos.");
			string code = GetRequiredString(data, "authorizationCode");
			string serverFingerprint = NormalizeThumbprint(GetRequiredString(data, "serverCertificateSha256"));
			// The code must be exactly 43 base64url characters, the unpadded length of 32 bytes.
			// The fingerprint must be 64 hex digits after normalization, the length of a SHA-256
			// in hex.
			if (!Regex.IsMatch(code, @"^[A-Za-z0-9_-]{43}$") || serverFingerprint.Length != 64 || serverFingerprint.Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("O Solrelio retornou uma autorização inválida.");
			Append("Autorização administrativa recebida. Gerando a matrícula...");
			return new ApiAuthorization { Code = code, Verifier = verifier, ServerFingerprint = serverFingerprint };
		}

		/// <summary>
		/// length counts random bytes, not output characters: 32 bytes become 43 characters. The
		/// byte buffer is zeroed whether or not encoding succeeds.
		/// </summary>
		private static string RandomBase64Url(int length)
		{
			byte[] bytes = new byte[length];
			try { using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return Base64Url(bytes); }
			finally { Array.Clear(bytes, 0, bytes.Length); }
		}
		/// <summary>
		/// Standard Base64 switched to the URL-safe alphabet with padding removed, e.g. "+/8="
		/// becomes "-_8".
		/// </summary>
		private static string Base64Url(byte[] bytes)
		{
			return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		/// <summary>
		/// Safe to call from worker threads: off the UI thread it re-posts itself with BeginInvoke
		/// and returns without waiting, so messages keep their posting order.
		/// </summary>
		private void Append(string message)
		{
			if (InvokeRequired) { BeginInvoke(new Action<string>(Append), message); return; }
			log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
		}

		/// <summary>
		/// Performs the enrollment in a fixed order. It generates the key and CSR, obtains the
		/// certificate, checks its CA against the embedded one, and binds it to the local key. Only
		/// then does it write the registry, set up the account and run the WinRM script, and
		/// finally it removes certificates left by earlier enrollments.
		/// </summary>
		private void Provision(Uri baseUri, string authorizationCode, string codeVerifier, string trustCaThumbprint, string serverFingerprint)
		{
			string hostname = Environment.MachineName.ToLowerInvariant();
			string fqdn = GetFqdn().ToLowerInvariant();
			string previousThumb = "";
			string previousRootThumb = "";
			string previousIssuer = "";
			// The previous thumbprints are read before the registry is overwritten below, so the
			// superseded certificates can still be found and removed at the end.
			using (RegistryKey previous = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Solrelio\Solrelio-ID"))
			{
				if (previous != null)
				{
					previousThumb = Convert.ToString(previous.GetValue("ServerCertificateThumbprint", ""));
					previousRootThumb = Convert.ToString(previous.GetValue("CaCertificateThumbprint", ""));
					previousIssuer = Convert.ToString(previous.GetValue("IssuerThumbprint", ""));
				}
			}
			// Each run gets a fresh GUID-named folder under ProgramData for the INF, CSR and
			// certificate files. The finally block deletes it and ignores any error from the
			// delete.
			string enrollmentDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solrelio", "Solrelio-ID", "Enrollment", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(enrollmentDir);
			try
			{
				Append("Gerando chave privada não exportável e requisição de certificado...");
				string infPath = Path.Combine(enrollmentDir, "request.inf");
				string reqPath = Path.Combine(enrollmentDir, "request.req");
				File.WriteAllText(infPath, BuildRequestInf(hostname, fqdn), new UTF8Encoding(false));
				// With -machine, certreq creates the key pair in the machine store and writes a
				// PKCS#10 request. A nonzero exit code throws through RunProcess and stops the
				// enrollment.
				RunProcess("certreq.exe", "-new -q -machine \"" + infPath + "\" \"" + reqPath + "\"");
				string csr = File.ReadAllText(reqPath);
				Append("Enviando CSR ao Solrelio com validação da CA e do hostname...");
				JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 131072 };
				string requestJson = serializer.Serialize(new Dictionary<string, object> { { "authorizationCode", authorizationCode }, { "codeVerifier", codeVerifier }, { "hostname", hostname }, { "fqdn", fqdn }, { "csr", csr } });
				Uri endpoint = new Uri(baseUri.ToString().TrimEnd('/') + "/solrelio_id_enrollment.php");
				string responseJson = PostTrustedJson(endpoint, requestJson, trustCaThumbprint);
				Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(responseJson);
				// The server's "error" text, when present, becomes the exception message shown to
				// the user.
				if (!response.ContainsKey("ok") || !(response["ok"] is bool) || !(bool)response["ok"]) throw new InvalidOperationException(GetString(response, "error", "O Solrelio recusou a inscrição."));
				string caPem = GetRequiredString(response, "caPem");
				string certPem = GetRequiredString(response, "serverCertificatePem");
				string serverCertThumb = NormalizeThumbprint(GetRequiredString(response, "serverCertificateSha256"));
				string subject = GetRequiredString(response, "clientCertificateSubject");
				string issuer = NormalizeThumbprint(GetRequiredString(response, "clientCertificateIssuerThumbprint"));
				string resource = GetRequiredString(response, "resourceUri");
				// A missing winrmPort key throws here, and the exception surfaces through
				// InstallAsync like any other failure.
				int winrmPort = Convert.ToInt32(response["winrmPort"]);
				string localAccount = GetRequiredString(response, "localAccount");
				Append("Instalando a CA e associando o certificado à chave privada local...");
				X509Certificate2 ca = new X509Certificate2(Encoding.ASCII.GetBytes(caPem));
				// Both thumbprints are normalized before comparing, so a CA returned by the API
				// must be byte-for-byte the embedded one.
				if (!string.Equals(NormalizeThumbprint(ca.Thumbprint), NormalizeThumbprint(trustCaThumbprint), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A API retornou uma CA diferente da CA incorporada no Provisioner.");
				AddCertificate(StoreName.Root, ca);
				string certPath = Path.Combine(enrollmentDir, "station.cer");
				File.WriteAllText(certPath, certPem, Encoding.ASCII);
				// -accept installs the issued certificate and links it to the pending private key
				// created by the earlier -new call.
				RunProcess("certreq.exe", "-accept -q -machine \"" + certPath + "\"");
				// The lookup uses SHA-256 over the raw certificate because the server identifies
				// the certificate that way, while the store's own thumbprint is SHA-1.
				X509Certificate2 stationCertificate = FindCertificate(StoreName.My, serverCertThumb, "SHA256");
				if (stationCertificate == null || !stationCertificate.HasPrivateKey) throw new InvalidOperationException("O certificado da estação não foi associado à chave privada.");
				// The registry is written before the account and WinRM changes. If a later step
				// fails, the key already exists, Remove becomes available, and a retry sees these
				// values as the previous state.
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Solrelio\Solrelio-ID"))
				{
					key.SetValue("ServerCertificateThumbprint", stationCertificate.Thumbprint, RegistryValueKind.String);
					key.SetValue("ServerCertificateSha256", serverCertThumb, RegistryValueKind.String);
					key.SetValue("CaCertificateThumbprint", ca.Thumbprint, RegistryValueKind.String);
					key.SetValue("ClientSubject", subject, RegistryValueKind.String);
					key.SetValue("IssuerThumbprint", issuer, RegistryValueKind.String);
					key.SetValue("ResourceUri", resource, RegistryValueKind.String);
					key.SetValue("LocalAccount", localAccount, RegistryValueKind.String);
					key.SetValue("WinRmPort", winrmPort, RegistryValueKind.DWord);
					key.SetValue("Appliance", baseUri.GetLeftPart(UriPartial.Authority), RegistryValueKind.String);
					key.SetValue("WebGuiFingerprint", serverFingerprint, RegistryValueKind.String);
					key.SetValue("TrustCaThumbprint", trustCaThumbprint, RegistryValueKind.String);
				}
				Append("Criando conta técnica aleatória e aplicando restrições de logon...");
				// The account password is random, passed only into the script's stdin, and never
				// written to disk by this method.
				string accountPassword = NativeMethods.GeneratePassword(40);
				NativeMethods.CreateOrUpdateLocalUser(localAccount, accountPassword);
				NativeMethods.AddToRemoteManagementUsers(localAccount);
				NativeMethods.AddDenyInteractiveRights(localAccount);
				// The firewall rule created by the script allows only these resolved appliance
				// addresses.
				string[] addresses = ResolveAddresses(baseUri.DnsSafeHost);
				Append("Configurando WinRM HTTPS e firewall restrito ao Solrelio...");
				string script = BuildWinRmScript(hostname, stationCertificate.Thumbprint, subject, issuer, previousIssuer, resource, localAccount, accountPassword, winrmPort, addresses);
				// The script is fed on stdin via "-Command -" and hideOutput is set, so a failure
				// message cannot echo the embedded account password.
				RunProcess("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -", script, true);
				// Removes every other machine certificate whose issuer name equals the CA subject,
				// keeping only the one just installed.
				RemovePriorStationCertificates(stationCertificate.Thumbprint, ca.Subject);
				// Old certificates recorded in the registry are removed only when they differ from
				// the new ones, so re-enrolling with the same CA keeps the root in place.
				if (!string.IsNullOrWhiteSpace(previousThumb) && !string.Equals(NormalizeThumbprint(previousThumb), NormalizeThumbprint(stationCertificate.Thumbprint), StringComparison.OrdinalIgnoreCase)) RemoveCertificate(StoreName.My, previousThumb);
				if (!string.IsNullOrWhiteSpace(previousRootThumb) && !string.Equals(NormalizeThumbprint(previousRootThumb), NormalizeThumbprint(ca.Thumbprint), StringComparison.OrdinalIgnoreCase)) RemoveCertificate(StoreName.Root, previousRootThumb);
				Append("A chave privada permaneceu no repositório LocalMachine e não é exportável.");
			}
			finally { try { Directory.Delete(enrollmentDir, true); } catch { } }
		}

		/// <summary>
		/// Reads the enrollment values, tries remote unenrollment, then undoes the WinRM, WMI and
		/// firewall changes, certificates and account locally. The registry key is deleted last, so
		/// a failure earlier leaves it in place and Remove can be retried.
		/// </summary>
		private void RemoveProvisioning()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Solrelio\Solrelio-ID"))
			{
				// Without the key there is nothing to remove, so the user gets an explicit error
				// instead of a silent success.
				if (key == null) throw new InvalidOperationException("Esta estação não possui uma inscrição Solrelio-ID registrada.");
				string cert = Convert.ToString(key.GetValue("ServerCertificateThumbprint", ""));
				string root = Convert.ToString(key.GetValue("CaCertificateThumbprint", ""));
				// When IssuerThumbprint is missing, the CA thumbprint is used as the issuer for
				// the client-certificate cleanup.
				string issuer = Convert.ToString(key.GetValue("IssuerThumbprint", root));
				string subject = Convert.ToString(key.GetValue("ClientSubject", ""));
				string resource = Convert.ToString(key.GetValue("ResourceUri", ""));
				string account = Convert.ToString(key.GetValue("LocalAccount", "SolrelioIdentity"));
				string applianceUrl = Convert.ToString(key.GetValue("Appliance", ""));
				string webGuiFingerprint = NormalizeThumbprint(Convert.ToString(key.GetValue("WebGuiFingerprint", "")));
				string trustCaThumbprint = NormalizeThumbprint(Convert.ToString(key.GetValue("TrustCaThumbprint", "")));

				// A failed server notification is logged as a warning and does not stop local
				// cleanup.
				try
				{
					RequestRemoteUnenrollment(applianceUrl, webGuiFingerprint, trustCaThumbprint, cert);
				}
				catch (Exception remoteEx)
				{
					Append("Aviso: Falha ao notificar a API do Solrelio (" + remoteEx.Message + "). Prosseguindo com a limpeza local completa da estação...");
				}

				string script = BuildRemovalScript(cert, subject, resource, issuer, account);
				RunProcess("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -", script, true);
				// The station certificate and its key are removed only after the remote call,
				// which needs the private key to sign.
				RemoveCertificate(StoreName.My, cert); RemoveCertificate(StoreName.Root, root);
				NativeMethods.DeleteLocalUser(account);
			}
			// Runs after the using block has closed the key. The false argument makes an
			// already-missing key a no-op.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Solrelio\Solrelio-ID", false);
		}

		/// <summary>
		/// Proves possession of the station key by signing hostname, timestamp, a random nonce and
		/// the certificate's SHA-256. It sends this with the PEM certificate, over either the
		/// CA-rooted or the pinned channel, and throws on any negative response.
		/// </summary>
		private void RequestRemoteUnenrollment(string applianceUrl, string webGuiFingerprint, string trustCaThumbprint, string certThumbprint)
		{
			Uri baseUri;
			if (!Uri.TryCreate(applianceUrl, UriKind.Absolute, out baseUri) || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("A matrícula local não contém um endereço HTTPS válido para revogação no Solrelio.");
			}
			
			// Web GUI fingerprint used for certificate pinning
			if (webGuiFingerprint.Length != 64 || webGuiFingerprint.Any(c => !Uri.IsHexDigit(c)))
			{
				// An empty pin makes PostPinnedJson fall back to ordinary chain validation instead
				// of hash matching.
				webGuiFingerprint = "";
			}

			// The registry stores the store thumbprint, which is SHA-1, so this lookup uses the
			// default branch of FindCertificate.
			X509Certificate2 cert = FindCertificate(StoreName.My, certThumbprint, "SHA1");
			if (cert == null || !cert.HasPrivateKey)
			{
				throw new InvalidOperationException("O certificado privado da estação não está disponível para autorizar a desmatrícula.");
			}

			string hostname = Environment.MachineName.ToLowerInvariant();
			long timestamp = UnixNow();
			byte[] nonceBytes = new byte[32];
			byte[] signatureBytes = null;
			try
			{
				using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(nonceBytes);
				}
				string nonceBase64 = Convert.ToBase64String(nonceBytes);

				string fingerprint;
				using (SHA256 sha = SHA256.Create())
				{
					fingerprint = BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "");
				}

				// Newline-separated fields in a fixed order: a version label, hostname, Unix
				// seconds, Base64 nonce, and the uppercase hex SHA-256 of the DER certificate. The
				// server has to rebuild the identical string to verify the signature.
				string canonical = "solrelio-id-unenroll-v1\n" + hostname + "\n" + timestamp + "\n" + nonceBase64 + "\n" + fingerprint;
				using (RSA rsa = cert.GetRSAPrivateKey())
				{
					if (rsa == null) throw new InvalidOperationException("A chave privada da estação não é RSA.");
					// The signature is RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 bytes; keys that
					// are not RSA are rejected just above.
					signatureBytes = rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}

				// InsertLineBreaks wraps the Base64 at 76 characters, giving conventional PEM
				// text.
				string certificatePem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";

				JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
				string requestJson = serializer.Serialize(new Dictionary<string, object>
				{
					{ "hostname", hostname },
					{ "timestamp", timestamp },
					{ "nonce", nonceBase64 },
					{ "certificate", certificatePem },
					{ "signature", Convert.ToBase64String(signatureBytes) }
				});

				Uri endpoint = new Uri(baseUri.ToString().TrimEnd('/') + "/solrelio_id_unenrollment.php");
				Append("Revogando a matrícula no Solrelio...");
				
				string responseJson;
				// 40 characters is a SHA-1 thumbprint in hex. Registrations without a valid
				// TrustCaThumbprint use the fingerprint-pinned channel instead.
				if (trustCaThumbprint.Length == 40)
				{
					responseJson = PostTrustedJson(endpoint, requestJson, trustCaThumbprint);
				}
				else
				{
					responseJson = PostPinnedJson(endpoint, requestJson, webGuiFingerprint);
				}

				Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(responseJson);
				if (!response.ContainsKey("ok") || !(response["ok"] is bool) || !(bool)response["ok"])
				{
					throw new InvalidOperationException(GetString(response, "error", "O Solrelio recusou a desmatrícula."));
				}
			}
			finally
			{
				// Nonce and signature buffers are zeroed on every path, including failures.
				Array.Clear(nonceBytes, 0, nonceBytes.Length);
				if (signatureBytes != null) Array.Clear(signatureBytes, 0, signatureBytes.Length);
			}
		}

		private static string BuildRequestInf(string hostname, string fqdn)
		{
			List<string> alternateNames = new List<string> { "dns=" + hostname };
			if (!string.IsNullOrWhiteSpace(fqdn) && !string.Equals(hostname, fqdn, StringComparison.OrdinalIgnoreCase)) alternateNames.Add("dns=" + fqdn);
			alternateNames.AddRange(LocalIpv4Addresses().Select(ip => "ipaddress=" + ip));
			return "[Version]\r\n"
				+ "Signature=\"$Windows NT$\"\r\n\r\n"
				+ "[NewRequest]\r\n"
				+ "Subject=\"CN=" + hostname + "\"\r\n"
				+ "KeyAlgorithm=RSA\r\n"
				+ "KeyLength=3072\r\n"
				+ "MachineKeySet=TRUE\r\n"
				+ "Exportable=FALSE\r\n"
				+ "RequestType=PKCS10\r\n"
				+ "HashAlgorithm=sha256\r\n"
				+ "KeyUsage=0xa0\r\n"
				+ "ProviderName=\"Microsoft Software Key Storage Provider\"\r\n\r\n"
				+ "[Extensions]\r\n"
				+ "2.5.29.17=\"{text}\"\r\n"
				+ "_continue_=\"" + string.Join("&", alternateNames) + "\"\r\n";
		}

		/// <summary>
		/// Posts JSON while the process-wide validation callback is replaced. With a pin, only a
		/// match of the leaf certificate's SHA-256 against it decides acceptance; with an empty pin
		/// the callback requires no policy errors. The previous callback is restored in finally,
		/// but the TLS 1.2 protocol setting stays in effect.
		/// </summary>
		private static string PostPinnedJson(Uri endpoint, string json, string requiredPin)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			RemoteCertificateValidationCallback previousCallback = ServicePointManager.ServerCertificateValidationCallback;
			ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
			{
				if (certificate == null) return false;
				if (string.IsNullOrWhiteSpace(requiredPin)) return errors == SslPolicyErrors.None;
				using (SHA256 sha256 = SHA256.Create())
				{
					string actualPin = BitConverter.ToString(sha256.ComputeHash(certificate.GetRawCertData())).Replace("-", "");
					return string.Equals(actualPin, requiredPin, StringComparison.OrdinalIgnoreCase);
				}
			};
			try
			{
				byte[] body = Encoding.UTF8.GetBytes(json);
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Accept = "application/json";
				request.ContentLength = body.Length;
				request.Timeout = 20000;
				request.ReadWriteTimeout = 20000;
				// Redirects are not followed, so a 3xx surfaces as an HTTP error message instead
				// of a request to another host.
				request.AllowAutoRedirect = false;
				try
				{
					using (Stream stream = request.GetRequestStream()) { stream.Write(body, 0, body.Length); }
					using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					{
						return reader.ReadToEnd();
					}
				}
				catch (WebException ex)
				{
					// An HTTP error response still carries a body, which is read and included in
					// the exception text.
					HttpWebResponse failed = ex.Response as HttpWebResponse;
					if (failed != null)
					{
						using (failed)
						using (StreamReader reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
						{
							throw new InvalidOperationException("Solrelio respondeu HTTP " + (int)failed.StatusCode + ": " + reader.ReadToEnd());
						}
					}
					// Timeouts, connection failures and DNS failures each get their own message
					// naming the authority that could not be reached.
					if (ex.Status == WebExceptionStatus.Timeout)
					{
						throw new InvalidOperationException("A estação não conseguiu alcançar " + endpoint.GetLeftPart(UriPartial.Authority) + " por HTTPS dentro de 20 segundos. Verifique a rota e o firewall entre a estação e o Solrelio.", ex);
					}
					if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
					{
						throw new InvalidOperationException("A estação não conseguiu conectar a " + endpoint.GetLeftPart(UriPartial.Authority) + " por HTTPS. Verifique endereço, DNS, rota e firewall.", ex);
					}
					throw new InvalidOperationException("Falha na comunicação HTTPS com o Solrelio (" + ex.Status + "): " + ex.Message, ex);
				}
			}
			finally { ServicePointManager.ServerCertificateValidationCallback = previousCallback; }
		}

		/// <summary>
		/// Requires a 40-hex-digit CA thumbprint. During the call, a server certificate is accepted
		/// only if its chain validates without errors and the chain's last element has exactly that
		/// thumbprint.
		/// </summary>
		private static string PostTrustedJson(Uri endpoint, string json, string trustCaThumbprint)
		{
			string requiredRoot = NormalizeThumbprint(trustCaThumbprint);
			if (requiredRoot.Length != 40 || requiredRoot.Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("A CA incorporada no Provisioner é inválida.");
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			RemoteCertificateValidationCallback previousCallback = ServicePointManager.ServerCertificateValidationCallback;
			ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
			{
				if (certificate == null || chain == null || errors != SslPolicyErrors.None || chain.ChainElements.Count == 0) return false;
				// The last chain element is the root the chain was built to, which must be the CA
				// added to the Root store during install.
				X509Certificate2 trustedRoot = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
				return string.Equals(NormalizeThumbprint(trustedRoot.Thumbprint), requiredRoot, StringComparison.OrdinalIgnoreCase);
			};
			try { return PostJsonWithoutCertificateOverride(endpoint, json); }
			finally { ServicePointManager.ServerCertificateValidationCallback = previousCallback; }
		}

		/// <summary>
		/// Sends the POST using whatever validation callback is currently installed, with 20-second
		/// timeouts and no redirects, and returns the response body. HTTP 401 becomes an
		/// invalid-credentials message, and the UTF-8 request bytes are zeroed in finally.
		/// </summary>
		private static string PostJsonWithoutCertificateOverride(Uri endpoint, string json)
		{
			byte[] body = Encoding.UTF8.GetBytes(json);
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Accept = "application/json";
				request.ContentLength = body.Length;
				request.Timeout = 20000;
				request.ReadWriteTimeout = 20000;
				request.AllowAutoRedirect = false;
				try
				{
					using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
					using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
				}
				catch (WebException ex)
				{
					HttpWebResponse failed = ex.Response as HttpWebResponse;
					if (failed != null)
					{
						using (failed)
						using (StreamReader reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
						{
							string detail = reader.ReadToEnd();
							if (failed.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Usuário ou senha inválidos.");
							throw new InvalidOperationException("Solrelio respondeu HTTP " + (int)failed.StatusCode + ": " + detail);
						}
					}
					// TrustFailure is the status reached when the callback above rejects the
					// certificate or the host name does not match.
					if (ex.Status == WebExceptionStatus.TrustFailure)
						throw new InvalidOperationException("O certificado HTTPS do Solrelio não foi emitido pela CA incorporada ou não corresponde ao endereço informado.", ex);
					if (ex.Status == WebExceptionStatus.Timeout)
						throw new InvalidOperationException("A estação não conseguiu alcançar " + endpoint.GetLeftPart(UriPartial.Authority) + " por HTTPS dentro de 20 segundos. Verifique a rota e o firewall.", ex);
					throw new InvalidOperationException("Falha na comunicação HTTPS com o Solrelio (" + ex.Status + "): " + ex.Message, ex);
				}
			}
			finally { Array.Clear(body, 0, body.Length); }
		}

		/// <summary>
		/// Every string goes into a single-quoted PowerShell literal through Ps, and the port is a
		/// C# int, so values cannot end their literal early. The script stops on the first error.
		/// It keeps one HTTPS listener bound to the new thumbprint, enables certificate
		/// authentication and disables Basic and unencrypted traffic. It replaces
		/// client-certificate mappings for the new or previous issuer, grants the account an access
		/// entry on the WMI root security descriptor, recreates the named firewall rule for the
		/// appliance addresses and restarts WinRM.
		/// </summary>
		private static string BuildWinRmScript(string hostname, string certThumb, string subject, string issuer, string previousIssuer, string resource, string account, string password, int port, string[] applianceAddresses)
		{
			return "$ErrorActionPreference='Stop'\n"
				+ "$hostName='" + Ps(hostname) + "'\n"
				+ "$thumb='" + Ps(certThumb) + "'\n"
				+ "$subject='" + Ps(subject) + "'\n"
				+ "$issuer='" + Ps(issuer) + "'\n"
				+ "$previousIssuer='" + Ps(previousIssuer) + "'\n"
				+ "$resource='" + Ps(resource) + "'\n"
				+ "$account='" + Ps(account) + "'\n"
				+ "$password='" + Ps(password) + "'\n"
				+ "$port=" + port + "\n"
				+ "$remote=@(" + string.Join(",", applianceAddresses.Select(a => "'" + Ps(a) + "'")) + ")\n"
				+ "Set-Service -Name WinRM -StartupType Automatic\n"
				+ "Start-Service -Name WinRM\n"
				+ "$httpsListeners=@(Get-ChildItem WSMan:\\localhost\\Listener | Where-Object { $_.Keys -contains 'Transport=HTTPS' })\n"
				+ "$httpsListeners | Where-Object { (Get-Item -LiteralPath ($_.PSPath + '\\CertificateThumbprint')).Value -ne $thumb } | Remove-Item -Recurse -Force\n"
				+ "if (-not (Get-ChildItem WSMan:\\localhost\\Listener | Where-Object { $_.Keys -contains 'Transport=HTTPS' -and (Get-Item -LiteralPath ($_.PSPath + '\\CertificateThumbprint')).Value -eq $thumb })) { New-Item -Path WSMan:\\localhost\\Listener -Address * -Transport HTTPS -Hostname $hostName -CertificateThumbPrint $thumb -Port $port -Force | Out-Null }\n"
				+ "Set-Item WSMan:\\localhost\\Service\\Auth\\Certificate -Value $true\n"
				+ "Set-Item WSMan:\\localhost\\Service\\Auth\\Basic -Value $false\n"
				+ "Set-Item WSMan:\\localhost\\Service\\AllowUnencrypted -Value $false\n"
				+ "$secure=ConvertTo-SecureString $password -AsPlainText -Force\n"
				+ "$credential=New-Object System.Management.Automation.PSCredential(\"$env:COMPUTERNAME\\$account\",$secure)\n"
				+ "Get-ChildItem WSMan:\\localhost\\ClientCertificate | Where-Object { $_.Keys -contains ('Issuer=' + $issuer) -or ($previousIssuer -and $_.Keys -contains ('Issuer=' + $previousIssuer)) } | Remove-Item -Recurse -Force\n"
				+ "New-Item -Path WSMan:\\localhost\\ClientCertificate -Subject $subject -URI $resource -Issuer $issuer -Credential $credential -Force | Out-Null\n"
				+ "$accountSid=(New-Object System.Security.Principal.NTAccount($env:COMPUTERNAME,$account)).Translate([System.Security.Principal.SecurityIdentifier])\n"
				+ "$security=[wmiclass]'\\\\.\\root\\cimv2:__SystemSecurity'\n"
				+ "$current=$security.GetSD()\n"
				+ "if ($current.ReturnValue -ne 0) { throw \"WMI GetSD falhou ($($current.ReturnValue)).\" }\n"
				+ "$descriptor=[System.Security.AccessControl.RawSecurityDescriptor]::new([byte[]]$current.SD,0)\n"
				+ "$kept=@($descriptor.DiscretionaryAcl | Where-Object { -not (($_ -is [System.Security.AccessControl.KnownAce]) -and $_.SecurityIdentifier.Value -eq $accountSid.Value) })\n"
				+ "$acl=[System.Security.AccessControl.RawAcl]::new($descriptor.DiscretionaryAcl.Revision,$kept.Count+1)\n"
				+ "foreach ($entry in $kept) { $acl.InsertAce($acl.Count,$entry) }\n"
				+ "$ace=[System.Security.AccessControl.CommonAce]::new([System.Security.AccessControl.AceFlags]::None,[System.Security.AccessControl.AceQualifier]::AccessAllowed,33,$accountSid,$false,$null)\n"
				+ "$acl.InsertAce($acl.Count,$ace)\n"
				+ "$descriptor.DiscretionaryAcl=$acl\n"
				+ "$bytes=New-Object byte[] $descriptor.BinaryLength\n"
				+ "$descriptor.GetBinaryForm($bytes,0)\n"
				+ "$updated=$security.SetSD($bytes)\n"
				+ "if ($updated.ReturnValue -ne 0) { throw \"WMI SetSD falhou ($($updated.ReturnValue)).\" }\n"
				+ "$rule=Get-NetFirewallRule -DisplayName 'Solrelio-ID WinRM HTTPS' -ErrorAction SilentlyContinue\n"
				+ "if ($rule) { Remove-NetFirewallRule -DisplayName 'Solrelio-ID WinRM HTTPS' }\n"
				+ "New-NetFirewallRule -DisplayName 'Solrelio-ID WinRM HTTPS' -Direction Inbound -Action Allow -Protocol TCP -LocalPort $port -RemoteAddress $remote -Profile Any | Out-Null\n"
				+ "Restart-Service -Name WinRM\n";
		}

		/// <summary>
		/// Reverses BuildWinRmScript without touching service startup or Auth settings. It drops
		/// mappings for the recorded issuer and the listener bound to the recorded thumbprint,
		/// rebuilds the WMI DACL without the account's entries (capacity kept.Count, as nothing is
		/// added), and removes the named firewall rule.
		/// </summary>
		private static string BuildRemovalScript(string certThumb, string subject, string resource, string issuer, string account)
		{
			return "$ErrorActionPreference='Stop'\n"
				+ "$thumb='" + Ps(certThumb) + "'\n"
				+ "$subject='" + Ps(subject) + "'\n"
				+ "$resource='" + Ps(resource) + "'\n"
				+ "$issuer='" + Ps(issuer) + "'\n"
				+ "$account='" + Ps(account) + "'\n"
				+ "Get-ChildItem WSMan:\\localhost\\ClientCertificate -ErrorAction SilentlyContinue | Where-Object { $_.Keys -contains ('Issuer=' + $issuer) } | Remove-Item -Recurse -Force\n"
				+ "Get-ChildItem WSMan:\\localhost\\Listener -ErrorAction SilentlyContinue | Where-Object { $_.Keys -contains 'Transport=HTTPS' -and (Get-Item -LiteralPath ($_.PSPath + '\\CertificateThumbprint')).Value -eq $thumb } | Remove-Item -Recurse -Force\n"
				+ "$accountSid=(New-Object System.Security.Principal.NTAccount($env:COMPUTERNAME,$account)).Translate([System.Security.Principal.SecurityIdentifier])\n"
				+ "$security=[wmiclass]'\\\\.\\root\\cimv2:__SystemSecurity'\n"
				+ "$current=$security.GetSD()\n"
				+ "if ($current.ReturnValue -ne 0) { throw \"WMI GetSD falhou ($($current.ReturnValue)).\" }\n"
				+ "$descriptor=[System.Security.AccessControl.RawSecurityDescriptor]::new([byte[]]$current.SD,0)\n"
				+ "$kept=@($descriptor.DiscretionaryAcl | Where-Object { -not (($_ -is [System.Security.AccessControl.KnownAce]) -and $_.SecurityIdentifier.Value -eq $accountSid.Value) })\n"
				+ "$acl=[System.Security.AccessControl.RawAcl]::new($descriptor.DiscretionaryAcl.Revision,$kept.Count)\n"
				+ "foreach ($entry in $kept) { $acl.InsertAce($acl.Count,$entry) }\n"
				+ "$descriptor.DiscretionaryAcl=$acl\n"
				+ "$bytes=New-Object byte[] $descriptor.BinaryLength\n"
				+ "$descriptor.GetBinaryForm($bytes,0)\n"
				+ "$updated=$security.SetSD($bytes)\n"
				+ "if ($updated.ReturnValue -ne 0) { throw \"WMI SetSD falhou ($($updated.ReturnValue)).\" }\n"
				+ "Get-NetFirewallRule -DisplayName 'Solrelio-ID WinRM HTTPS' -ErrorAction SilentlyContinue | Remove-NetFirewallRule\n";
		}
		/// <summary>
		/// Inside a PowerShell single-quoted string a doubled quote is a literal quote, so O'Neil
		/// becomes O''Neil. Null becomes an empty string.
		/// </summary>
		private static string Ps(string value) { return (value ?? "").Replace("'", "''"); }

		/// <summary>
		/// Skips the add when a certificate with the same thumbprint is already in the LocalMachine
		/// store, so repeated installs create no duplicates.
		/// </summary>
		private static void AddCertificate(StoreName name, X509Certificate2 cert)
		{
			using (X509Store store = new X509Store(name, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadWrite);
				if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0) store.Add(cert);
			}
		}

		/// <summary>
		/// With hash "SHA256" it compares the SHA-256 of each certificate's raw data; any other
		/// value compares the normalized SHA-1 thumbprint. The match is case-insensitive but does
		/// not strip separators, so callers pass normalized hex. It returns the first match, or
		/// null.
		/// </summary>
		private static X509Certificate2 FindCertificate(StoreName name, string value, string hash)
		{
			using (X509Store store = new X509Store(name, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadOnly);
				foreach (X509Certificate2 cert in store.Certificates)
				{
					string current;
					if (hash == "SHA256") using (SHA256 sha = SHA256.Create()) current = BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", ""); else current = NormalizeThumbprint(cert.Thumbprint);
					if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase)) return cert;
				}
			}
			return null;
		}
		/// <summary>
		/// Finds certificates by normalized thumbprint, removes them from the store, then deletes
		/// the CNG key behind each one. The key handle is taken before removal because it is looked
		/// up through the certificate. Key errors are ignored so the store removal still counts.
		/// </summary>
		private static void RemoveCertificate(StoreName name, string thumbprint)
		{
			if (string.IsNullOrWhiteSpace(thumbprint)) return;
			using (X509Store store = new X509Store(name, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadWrite);
				foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindByThumbprint, NormalizeThumbprint(thumbprint), false))
				{
					RSA rsa = null;
					try { rsa = cert.GetRSAPrivateKey(); } catch (CryptographicException) { }
					store.Remove(cert);
					try { RSACng cng = rsa as RSACng; if (cng != null) cng.Key.Delete(); } catch (CryptographicException) { }
					if (rsa != null) rsa.Dispose();
				}
			}
		}

		/// <summary>
		/// Selects other certificates in the machine My store whose issuer name equals the CA
		/// subject. The read-only store is closed before removal because RemoveCertificate opens
		/// its own read-write store.
		/// </summary>
		private static void RemovePriorStationCertificates(string currentThumbprint, string issuerName)
		{
			using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadOnly);
				var stale = store.Certificates.Cast<X509Certificate2>().Where(cert =>
					!string.Equals(NormalizeThumbprint(cert.Thumbprint), NormalizeThumbprint(currentThumbprint), StringComparison.OrdinalIgnoreCase) &&
					string.Equals(cert.Issuer, issuerName, StringComparison.OrdinalIgnoreCase)).Select(cert => cert.Thumbprint).ToArray();
				store.Close();
				foreach (string thumbprint in stale) RemoveCertificate(StoreName.My, thumbprint);
			}
		}

		/// <summary>
		/// A literal IP host is returned unchanged; otherwise all distinct IPv4 and IPv6 results of
		/// DNS are used. An empty result throws so the firewall rule is never created with no
		/// remote address.
		/// </summary>
		private static string[] ResolveAddresses(string host)
		{
			IPAddress parsed;
			if (IPAddress.TryParse(host, out parsed)) return new[] { parsed.ToString() };
			string[] addresses = Dns.GetHostAddresses(host).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => a.ToString()).Distinct().ToArray();
			if (addresses.Length == 0) throw new InvalidOperationException("Não foi possível resolver o endereço do Solrelio.");
			return addresses;
		}

		/// <summary>
		/// IPv4 unicast addresses of interfaces that are up and not loopback, with link-local
		/// 169.254.x.x excluded and duplicates removed; these feed the certificate's ipaddress
		/// entries.
		/// </summary>
		private static IEnumerable<string> LocalIpv4Addresses()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				.Select(a => a.Address.ToString())
				.Where(a => !a.StartsWith("169.254."))
				.Distinct();
		}
		/// <summary>
		/// Falls back to the plain machine name when DNS lookup fails, and BuildRequestInf then
		/// adds no separate FQDN entry.
		/// </summary>
		private static string GetFqdn() { try { return Dns.GetHostEntry(Environment.MachineName).HostName; } catch { return Environment.MachineName; } }
		/// <summary>
		/// Missing, null or whitespace-only values all throw with the key name, so the server
		/// responses must provide every field read this way.
		/// </summary>
		private static string GetRequiredString(Dictionary<string, object> data, string key)
		{
			string value = GetString(data, key, "");
			if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Resposta incompleta do Solrelio: " + key);
			return value;
		}
		/// <summary>
		/// Returns the fallback only for a missing key or a null value; anything else is converted
		/// with Convert.ToString, so numbers and booleans come back as text.
		/// </summary>
		private static string GetString(Dictionary<string, object> data, string key, string fallback)
		{
			object value;
			if (!data.TryGetValue(key, out value) || value == null) return fallback;
			return Convert.ToString(value);
		}
		/// <summary>
		/// Keeps only hex digits and uppercases them, so "ab:cd 12" becomes "ABCD12" and null
		/// becomes "".
		/// </summary>
		private static string NormalizeThumbprint(string value) { return new string((value ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant(); }
		/// <summary>
		/// Starts the program without a shell or window. Input, when given, is written and the
		/// stream closed so the child sees end of input, and both output streams are read fully
		/// before waiting. A nonzero exit throws, and with hideOutput the message omits the output
		/// and refers to the Windows event log instead.
		/// </summary>
		private static string RunProcess(string file, string arguments, string standardInput = null, bool hideOutput = false)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = standardInput != null, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
			using (Process process = Process.Start(psi))
			{
				if (standardInput != null) { process.StandardInput.Write(standardInput); process.StandardInput.Close(); }
				string output = process.StandardOutput.ReadToEnd();
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) throw new InvalidOperationException(Path.GetFileName(file) + " falhou (" + process.ExitCode + "): " + (hideOutput ? "consulte o log de eventos do Windows" : error + " " + output));
				return output;
			}
		}
	}
}

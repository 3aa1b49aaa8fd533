// Stand-ins for the .NET APIs that the program calls and that .NET Framework 4.8 (run here
// under Mono) lacks, where the Polyfill package does not cover them: SocketsHttpHandler over
// HttpClientHandler, SslClientAuthenticationOptions with SslStream.AuthenticateAsClientAsync,
// DecompressionMethods.All and TextBox.PlaceholderText.
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security
{
    public sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public X509RevocationMode CertificateRevocationCheckMode { get; set; }
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    }
}

namespace System.Net.Http
{
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        // HttpClient.Timeout bounds the whole request, the connect included.
        public TimeSpan ConnectTimeout { get; set; }

        // Mono's pool closes idle connections by itself.
        public TimeSpan PooledConnectionLifetime { get; set; }

        /// <summary>The options' callback decides every server certificate.</summary>
        public SslClientAuthenticationOptions SslOptions
        {
            get => _ssl;
            set
            {
                _ssl = value;
                ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                    _ssl.RemoteCertificateValidationCallback?.Invoke(msg, cert, chain, errors)
                    ?? errors == SslPolicyErrors.None;
            }
        }
        private SslClientAuthenticationOptions _ssl = new();
    }
}

public static class CompatExtensions
{
    extension(DecompressionMethods)
    {
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }

    extension(SslStream ssl)
    {
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Mono's TLS stack offers no TLS 1.3; asking for it alone would fail the handshake.
            var protocols = options.EnabledSslProtocols & ~SslProtocols.Tls13;
            return ssl.AuthenticateAsClientAsync(options.TargetHost ?? "", null,
                protocols == SslProtocols.None ? SslProtocols.Tls12 : protocols,
                options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck);
        }
    }

    extension(TextBox box)
    {
        /// <summary>Grey text shown over the box while it is empty.</summary>
        public string PlaceholderText
        {
            get => Placeholder(box)?.Text ?? "";
            set
            {
                var label = Placeholder(box);
                if (label == null)
                {
                    label = new Label
                    {
                        Name = "placeholder", AutoSize = true, Location = new Point(1, 1),
                        ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Cursor = Cursors.IBeam,
                    };
                    label.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => label.Visible = box.TextLength == 0;
                    box.FontChanged += (_, _) => label.Font = box.Font;
                    box.Controls.Add(label);
                }
                label.Text = value;
                label.Font = box.Font;
                label.Visible = box.TextLength == 0;
            }
        }
    }

    private static Label? Placeholder(TextBox box) => box.Controls["placeholder"] as Label;
}

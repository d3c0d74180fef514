/*
 * Converts between a SqlConnectionStringBuilder and the UIConnectionInfo the management studio
 * uses for connections. CreateConnectionInfo writes the server, the display name and the
 * authentication type into a small XML document and loads it. It then stores the database, the
 * color and the encryption flags as advanced options. ToConnectionString reads those same keys
 * back into a new builder.
 */
using System.Xml;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace DalbeTra.Ssms
{
    // jak connectionInfo prenasim mezi kodem, nutno vzdy overit ztratu
    // informace - uschovane promenne neotestovane mohou selhat
    // i kdyz by mely byt stejne jako ConnectionString
    internal static class ConnectionInfoUtilities
    {
        private const string DatabaseKey = "DATABASE";
        private const string UseCustomConnectionColorKey = "USE_CUSTOM_CONNECTION_COLOR";
        private const string CustomConnectionColorKey = "CUSTOM_CONNECTION_COLOR";
        private const string EncryptConnectionKey = "ENCRYPT_CONNECTION";
        private const string TrustServerCertificateKey = "TRUST_SERVER_CERTIFICATE";
        private const string TrueValue = "True";
        private const string FalseValue = "False";

        public static UIConnectionInfo CreateConnectionInfo(
            SqlConnectionStringBuilder connectionString,
            string customName,
            string customColor
        )
        {
            // UIConnectionInfo is the only way to create connection for Connection manager
            var xmlString = $@"<ConnectionInformation>
	<ServerType>8c91a03d-f9b4-46c0-a305-b5dcc79ff907</ServerType>
	<ServerName>{System.Security.SecurityElement.Escape(connectionString.DataSource)}</ServerName>
	<DisplayName>{System.Security.SecurityElement.Escape(customName ?? connectionString.DataSource)}</DisplayName>
	<AuthenticationType>{(connectionString.IntegratedSecurity ? 0 : 1)}</AuthenticationType>
</ConnectionInformation>";

            // Server and display names are escaped with SecurityElement.Escape so that characters
            // such as & or < keep the XML valid. A null customName falls back to the data source.
            // AuthenticationType is 0 for integrated security and 1 otherwise.
            using(var textReader = new System.IO.StringReader(xmlString))
            using(var xmlReader = new XmlTextReader(textReader))
            {
                // Read moves the reader onto the root element before LoadFromStream parses it.
                xmlReader.Read();
                var uiConnectionInfo = UIConnectionInfo.LoadFromStream(xmlReader);

                uiConnectionInfo.AdvancedOptions[DatabaseKey] = connectionString.InitialCatalog;
                // User name and password are copied only for SQL authentication.
                if(!connectionString.IntegratedSecurity)
                {
                    uiConnectionInfo.UserName = connectionString.UserID;
                    uiConnectionInfo.Password = connectionString.Password;
                }

                if(customColor != null)
                {
                    // Use custom connection color.
                    uiConnectionInfo.AdvancedOptions.Add(UseCustomConnectionColorKey, TrueValue);
                    uiConnectionInfo.AdvancedOptions.Add(CustomConnectionColorKey, customColor);
                }

                uiConnectionInfo.AdvancedOptions.Add(EncryptConnectionKey, connectionString.Encrypt ? TrueValue : FalseValue);
                // TrustServerCertificate is recorded only when encryption is on, so the reverse
                // conversion sets it only in that case.
                if(connectionString.Encrypt && connectionString.TrustServerCertificate)
                {
                    uiConnectionInfo.AdvancedOptions.Add(TrustServerCertificateKey, TrueValue);
                }

                return uiConnectionInfo;
            }
        }

        /// <summary>
        /// Example: a builder for server srv and database Sales, with integrated security, Encrypt
        /// false and Pooling false, gives AuthenticationType 0 and the options DATABASE=Sales and
        /// ENCRYPT_CONNECTION=False. It converts back to srv, Sales, integrated security and
        /// Encrypt false, but Pooling returns to its default.
        /// </summary>
        public static SqlConnectionStringBuilder ToConnectionString(this UIConnectionInfo connectionInfo)
        {
            string server = connectionInfo.ServerName;
            string database = connectionInfo.AdvancedOptions[DatabaseKey];
            var csb = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database };

            // Any authentication type other than 0 is treated as a SQL login.
            if(connectionInfo.AuthenticationType == 0)
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                csb.Password = connectionInfo.Password;
                csb.UserID = connectionInfo.UserName;
            }

            // Only the exact string True, as CreateConnectionInfo writes it, turns encryption on.
            csb.Encrypt = connectionInfo.AdvancedOptions[EncryptConnectionKey] == TrueValue;
            if(connectionInfo.AdvancedOptions[TrustServerCertificateKey] == TrueValue)
            {
                csb.TrustServerCertificate = true;
            }

            return csb;
        }
    }
}

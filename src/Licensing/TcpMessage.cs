/*
 * Converts licensing data to and from comma-separated, quoted text for TCP messages.
 * WriteClientDetails emits five quoted fields in a fixed order, with timestamps in an invariant
 * format. ReadClientDetails splits such text and maps the fields back by position, so both methods
 * must keep the same field order and date format. WriteLicenseKey emits the key text and the
 * server name as two quoted fields.
 */
using System;
using System.Globalization;
using System.Linq;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.Primitives.Extensions;

namespace PriraTor.AuthorityServer.Licensing
{
    internal static class TcpMessage
    {
        #region ClientDetails -> @"value_1","value_2","value_3"

        public const Int32 CLIENT_DETAILS_FIELD_COUNT = 5;

        public static String WriteClientDetails(
            ClientDetails client_details)
        {
            var values = new[]
            {
                client_details.ComputerName,
                client_details.DomainName,
                client_details.UserName,
                FormattableString.Invariant($"{client_details.ConnectedSince:yyyy\\/MM\\/dd HH:mm:ss}"),
                FormattableString.Invariant($"{client_details.LastCheck:yyyy\\/MM\\/dd HH:mm:ss}")
            };

            return String.Join(
                ",",
                values.Select(
                        value => value.SurroundWithQuotes("\""))
                    .ToArray());
        }

        public static ClientDetails ReadClientDetails(
            String csv_text)
        {
            var values = csv_text.SplitExtended(
                    ",",
                    trim_entries: true,
                    split_count: -1,
                    comparison_type: StringComparison.CurrentCulture,
                    encapsulation_char: '"');

            // Fewer than five fields gives null rather than an exception, and any fields after the
            // fifth are ignored.
            if (values == null || values.Length < CLIENT_DETAILS_FIELD_COUNT)
                return null;

            var client_details = new ClientDetails();
            client_details.ComputerName = values[0];
            client_details.DomainName = values[1];
            client_details.UserName = values[2];
            // ParseExact throws FormatException if a timestamp does not match the pattern exactly.
            client_details.ConnectedSince = DateTime.ParseExact(
                values[3],
                "yyyy/MM/dd HH:mm:ss",
                CultureInfo.InvariantCulture);
            client_details.LastCheck = DateTime.ParseExact(
                values[4],
                "yyyy/MM/dd HH:mm:ss",
                CultureInfo.InvariantCulture);

            return client_details;
        }

        #endregion

        #region LicenseKey -> @"value_01","value_02"

        public static String WriteLicenseKey(
            LicenseKey license_key)
        {
            // A null key is written as an empty quoted field, so the line still has two fields.
            var key_text = license_key.Text ?? "";

            return key_text.SurroundWithQuotes("\"") + "," +
                   license_key.ServerName.SurroundWithQuotes("\"");
        }

        #endregion
    }
}

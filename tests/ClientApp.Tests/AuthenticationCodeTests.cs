/*
 * Round-trips an authentication code through AuthenticationCodeMaker and checks that the version,
 * device and start time come back. A code with one character changed, a malformed string and a
 * truncated code must each be refused with FormatException.
 */
using System;
using CalneVo.Interview.Utility;
using Xunit;

namespace ClientApp.Tests
{
    public class AuthenticationCodeTests
    {
        // The server makes the code when a recording starts; the client's verification dialog
        // decodes it and checks the device against this machine's MAC addresses.
        [Fact]
        public void CodeMadeHereDecodesToThisDeviceAndTheStartTime()
        {
            var start = new DateTime(2026, 3, 14, 15, 9, 26, DateTimeKind.Local);
            string code = new AuthenticationCodeMaker().MakeAuthenticationCode(start);

            // Decoding the lower-cased code shows that Decode accepts lower case as well.
            new AuthenticationCodeMaker().Decode(code.ToLowerInvariant(), out byte version, out string deviceID, out DateTime recordingTime);

            Assert.Equal(AuthenticationCodeMaker.AuditVersion, version);
            // The device ID comes back as this machine's MAC string, left-padded with zeros to 12
            // characters.
            Assert.Equal(MachineInfo.GetMACAddressString().PadLeft(12, '0'), deviceID);
            // The decoded time is converted to local time before it is compared with the local
            // start time.
            Assert.Equal(start, recordingTime.ToLocalTime());
            // The code is 21 characters, all from the upper-case base32 alphabet.
            Assert.Matches("^[A-Z2-7]{21}$", code);
        }

        [Fact]
        public void MistypedOrForeignCodeIsRejected()
        {
            string code = new AuthenticationCodeMaker().MakeAuthenticationCode(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "0011223344AB");
            char[] typo = code.ToCharArray();
            // The tenth character becomes A, or B if it already is A, so it always changes.
            typo[9] = typo[9] == 'A' ? 'B' : 'A';

            var maker = new AuthenticationCodeMaker();
            Assert.Throws<FormatException>(() => maker.Decode(new string(typo), out _, out _, out _));
            Assert.Throws<FormatException>(() => maker.Decode("not a code", out _, out _, out _));
            // Dropping the first character leaves a 20-character code, which must also be refused.
            Assert.Throws<FormatException>(() => maker.Decode(code.Substring(1), out _, out _, out _));
        }
    }
}

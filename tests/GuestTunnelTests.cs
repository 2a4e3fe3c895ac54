/*
 * Checks that guest codes must be whole tokens from a fixed alphabet. It also checks how the
 * server's open reply is parsed into a code and a remaining time, or into a busy refusal that
 * carries the wait.
 */
using System;
using Xunit;

namespace UsbFriends
{
    public class GuestTunnelTests
    {
        /// <summary>
        /// 43 characters drawn from letters, digits, '-' and '_'.
        /// </summary>
        private const string Ticket = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123-_Z";

        [Fact]
        public void AcceptsOnlyWholeCodes()
        {
            Assert.True(GuestTunnel.ValidCode(Ticket));
            // One character shorter is refused, so the length is fixed.
            Assert.False(GuestTunnel.ValidCode(Ticket.Substring(1)));
            // A trailing newline is refused, so the whole string must match.
            Assert.False(GuestTunnel.ValidCode(Ticket + "\n"));
            Assert.False(GuestTunnel.ValidCode(Ticket.Replace('_', '+')));
            Assert.False(GuestTunnel.ValidCode(null));
        }

        [Fact]
        public void ReadsTheServersOpenReply()
        {
            // With the flag set, the trailing seconds are read into remaining.
            Assert.Equal(Ticket, GuestTunnel.ReadOpenResponse("SESSION " + Ticket + " 3600", true, out int remaining));
            Assert.Equal(3600, remaining);
            // With the flag cleared, a reply without seconds is accepted.
            Assert.Equal(Ticket, GuestTunnel.ReadOpenResponse("SESSION " + Ticket, false, out remaining));

            var busy = Assert.Throws<GuestTunnel.BusyException>(() => GuestTunnel.ReadOpenResponse("BUSY 125", true, out _));
            Assert.Equal(125, busy.RemainingSeconds);

            // These refusals show that seconds must lie in 1..3600, that the code must be well
            // formed, that seconds are required when the flag is set, and that an empty reply
            // fails.
            foreach (string refused in new[] { "SESSION " + Ticket + " 3601", "SESSION " + Ticket + " 0", "SESSION abc 60", "SESSION " + Ticket, "" })
            {
                var error = Assert.Throws<InvalidOperationException>(() => GuestTunnel.ReadOpenResponse(refused, true, out _));
                Assert.StartsWith("Код недействителен", error.Message);
            }
        }
    }
}

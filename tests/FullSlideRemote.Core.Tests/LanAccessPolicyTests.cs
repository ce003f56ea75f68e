/*
 * Which remote addresses the server lets in.
 */
using System.Net;
using FullSlideRemote.Core.Remote;

namespace FullSlideRemote.Core.Tests;

public sealed class LanAccessPolicyTests
{
    [Fact]
    public void LetsInOnlyLoopbackAndLocalNetworkAddresses()
    {
        // Loopback, the private 10, 172.16–172.31 and 192.168 ranges, link-local 169.254 and fe80,
        // unique-local fd and an IPv4-mapped private address must all pass; each assertion carries
        // its address as the failure message.
        foreach (var allowed in new[] { "127.0.0.1", "::1", "10.1.2.3", "172.16.0.1", "172.31.255.254", "192.168.0.10", "169.254.1.1", "::ffff:192.168.1.5", "fe80::1", "fd12::1" })
        {
            Assert.True(LanAccessPolicy.IsAllowedRemote(IPAddress.Parse(allowed)), allowed);
        }

        // 172.15 and 172.32 sit just outside the 172.16–172.31 block, 192.169 just past 192.168,
        // and the rest are public addresses, including one in IPv4-mapped form.
        foreach (var refused in new[] { "172.15.0.1", "172.32.0.1", "192.169.0.1", "203.0.113.7", "::ffff:203.0.113.7", "2001:db8::1" })
        {
            Assert.False(LanAccessPolicy.IsAllowedRemote(IPAddress.Parse(refused)), refused);
        }

        // A null address counts as refused rather than throwing.
        Assert.False(LanAccessPolicy.IsAllowedRemote(null));
    }
}

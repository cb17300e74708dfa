/*
 * Performs one NTP client exchange over UDP. It resolves the host, tries each IPv4 or IPv6 address
 * in turn, sends a 48-byte request carrying the local transmit time, and derives offset and
 * round-trip delay from the four timestamps. A single linked timeout covers DNS and all address
 * attempts together. Listed network errors and the timeout become a Failure result, while
 * cancellation through the caller's token propagates as an exception.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Hint.Common.Ntp;

public sealed class NtpTimeClient : INtpTimeClient
{
    private static readonly DateTimeOffset NtpEpoch = new(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private const int NtpPacketSize = 48;
    /// <summary>
    /// Byte positions of the 8-byte receive and transmit timestamps inside the packet.
    /// </summary>
    private const int ReceiveTimestampOffset = 32;
    private const int TransmitTimestampOffset = 40;

    private readonly NtpTimeSyncOptions _options;

    public NtpTimeClient(NtpTimeSyncOptions options)
    {
        _options = options;
    }

    public async Task<NtpTimeSyncResult> QueryAsync(CancellationToken cancellationToken)
    {
        var host = NormalizeHost(_options.Host);
        Exception? lastException = null;

        try
        {
            // Linked so that either the caller's token or the timeout ends any wait; the timeout
            // is shared by DNS and every address tried.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(NormalizeTimeout(_options.Timeout));

            var addresses = await Dns.GetHostAddressesAsync(host)
                .WaitAsync(timeoutCts.Token)
                .ConfigureAwait(false);

            // The first address that returns any result, success or Failure, ends the loop; only
            // exceptions move on to the next address.
            foreach (var address in addresses.Where(IsSupportedAddress))
            {
                try
                {
                    return await QueryAddressAsync(host, address, timeoutCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsQueryFailure(ex, cancellationToken))
                {
                    lastException = ex;
                }
            }
        }
        catch (Exception ex) when (IsQueryFailure(ex, cancellationToken))
        {
            lastException = ex;
        }

        // Reached when DNS or every address threw, or when DNS returned no IPv4 or IPv6 address.
        return NtpTimeSyncResult.Failure(
            host,
            DateTimeOffset.UtcNow,
            lastException is null ? "No supported NTP address was resolved." : lastException.Message);
    }

    private async Task<NtpTimeSyncResult> QueryAddressAsync(
        string host,
        IPAddress address,
        CancellationToken cancellationToken)
    {
        var endpoint = new IPEndPoint(address, NormalizePort(_options.Port));
        using var udp = new UdpClient(address.AddressFamily);
        // Connecting fixes the remote endpoint, so SendAsync needs no address and only that
        // endpoint's datagrams are received.
        udp.Connect(endpoint);

        var request = new byte[NtpPacketSize];
        request[0] = 0x23; // LI=0, VN=4, Mode=3 (client).

        // Read just before sending and again just after receiving, so the measured round trip
        // brackets the whole exchange.
        var transmitUtc = DateTimeOffset.UtcNow;
        WriteTimestamp(request, TransmitTimestampOffset, transmitUtc);

        await udp.SendAsync(request, request.Length).WaitAsync(cancellationToken).ConfigureAwait(false);
        var response = await udp.ReceiveAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        var responseUtc = DateTimeOffset.UtcNow;

        var buffer = response.Buffer;
        if (buffer.Length < NtpPacketSize)
            return NtpTimeSyncResult.Failure(host, responseUtc, "NTP response was shorter than 48 bytes.");

        // The low three bits are the mode; 4 (server) and 5 (broadcast) are accepted.
        var mode = buffer[0] & 0b0000_0111;
        if (mode != 4 && mode != 5)
            return NtpTimeSyncResult.Failure(host, responseUtc, $"Unexpected NTP response mode: {mode}.");

        var leapIndicator = buffer[0] >> 6;
        if (leapIndicator == 3)
            return NtpTimeSyncResult.Failure(host, responseUtc, "NTP server clock is unsynchronized.");

        var stratum = buffer[1];
        if (stratum == 0)
            return NtpTimeSyncResult.Failure(host, responseUtc, "NTP server returned kiss-of-death response.");

        var receiveUtc = ReadTimestamp(buffer, ReceiveTimestampOffset);
        var serverTransmitUtc = ReadTimestamp(buffer, TransmitTimestampOffset);
        if (serverTransmitUtc == NtpEpoch)
            return NtpTimeSyncResult.Failure(host, responseUtc, "NTP response did not include transmit timestamp.");

        // With client send 10.000 s, server receive 12.010, server send 12.020 and client receive
        // 10.040, delay is 0.040 - 0.010 = 0.030 s and offset is (2.010 + 1.980) / 2 = 1.995 s,
        // giving a corrected time of 12.035.
        var roundTripDelay = responseUtc - transmitUtc - (serverTransmitUtc - receiveUtc);
        var offset = TimeSpan.FromTicks(((receiveUtc - transmitUtc).Ticks + (serverTransmitUtc - responseUtc).Ticks) / 2);
        var correctedUtc = responseUtc + offset;

        return NtpTimeSyncResult.Success(host, correctedUtc, offset, roundTripDelay);
    }

    private static bool IsSupportedAddress(IPAddress address)
    {
        return address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// Exceptions count as failures only while the caller's token is live, so the internal timeout
    /// becomes a Failure while caller cancellation and unlisted exception types propagate.
    /// </summary>
    private static bool IsQueryFailure(Exception ex, CancellationToken cancellationToken)
    {
        return !cancellationToken.IsCancellationRequested
            && ex is SocketException or IOException or OperationCanceledException or ArgumentException;
    }

    private static string NormalizeHost(string host)
    {
        return string.IsNullOrWhiteSpace(host)
            ? "ntp.ubuntu.com"
            : host.Trim();
    }

    private static int NormalizePort(int port)
    {
        return port is > 0 and <= 65535 ? port : 123;
    }

    private static TimeSpan NormalizeTimeout(TimeSpan timeout)
    {
        return timeout > TimeSpan.Zero ? timeout : TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Seconds followed by a 32-bit binary fraction, both big-endian; a fraction of 2^31 adds 0.5
    /// s, or 5,000,000 ticks.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(byte[] buffer, int offset)
    {
        var seconds = BinaryPrimitives.ReadUInt32BigEndian(
            buffer.AsSpan(offset, sizeof(uint)));
        var fraction = BinaryPrimitives.ReadUInt32BigEndian(
            buffer.AsSpan(offset + sizeof(uint), sizeof(uint)));
        var ticks = seconds * TimeSpan.TicksPerSecond
                    + (long)(fraction * (TimeSpan.TicksPerSecond / 4294967296.0));

        return NtpEpoch.AddTicks(ticks);
    }

    private static void WriteTimestamp(byte[] buffer, int offset, DateTimeOffset timestamp)
    {
        var ticksSinceEpoch = (timestamp.ToUniversalTime() - NtpEpoch).Ticks;
        var seconds = ticksSinceEpoch / TimeSpan.TicksPerSecond;
        // The inverse of ReadTimestamp: leftover ticks are scaled to 2^32 parts per second, so
        // 5,000,000 ticks becomes 2^31, and the long multiplier keeps the product from
        // overflowing.
        var fraction = (uint)(ticksSinceEpoch % TimeSpan.TicksPerSecond * 4294967296L / TimeSpan.TicksPerSecond);

        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset, sizeof(uint)), (uint)seconds);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset + sizeof(uint), sizeof(uint)), fraction);
    }
}

/*
 * Polls an NTP server from a threading timer and keeps the last server time and a corrected PC
 * time. The timer first fires after 2 s and then every second. A counter skips ticks so a query
 * follows 660 to 3599 ticks after a success and 120 to 359 ticks after a failure. The _execute
 * flag makes a tick return at once while another is still running. PcTime is set only on query
 * ticks, as local time plus the last accepted offset.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CounterExplorer.CounterInspector
{
    class NtpTimer
    {
        /// <summary>
        /// Held in a field so the timer stays referenced and keeps firing.
        /// </summary>
        private readonly Timer _timer;

        private int _readTimeCounter;

        private DateTime _ntpTime;

        public DateTime NtpTime { get { return _ntpTime; } }
        public DateTime PcTime { get { return _pcTime; } }

        private DateTime _pcTime;

        public NtpTimer()
        {
            _timer = new Timer(OnSec, null, 2000, 1000);
        }

        private bool _execute = false;
        private TimeSpan _offset = new TimeSpan();

        private void OnSec(object state)
        {
            if (_execute)
                return;
            _execute = true;
            try
            {
                if (_readTimeCounter > 0)
                    _readTimeCounter--;
                else
                {
                    var pcTime = DateTime.Now;
                    pcTime = pcTime.Add(_offset);
                    try
                    {
                        try
                        {
                            var testTime = GetNetworkTime();
                            // Set before the reply is checked, so an out-of-range reply also waits
                            // the full success interval.
                            _readTimeCounter = 600 + new Random().Next(60, 3000);
                            // A reply outside the fixed window in this condition clears NtpTime to
                            // its default value.
                            if (testTime > new DateTime(2019, 01, 01) && testTime < new DateTime(2099, 01, 01))
                            {
                                _ntpTime = testTime;
                                // The server time is UTC and DateTime.Now is local, so the offset
                                // includes the local zone difference, and PcTime tracks UTC.
                                var offset = testTime - DateTime.Now;
                                // Offsets of 14 hours or more are ignored, and the previous offset
                                // stays in use.
                                if (Math.Abs(offset.TotalHours) < 14.0)
                                {
                                    _offset = offset;
                                    pcTime = DateTime.Now + _offset;
                                }
                            }
                            else
                            {
                                _ntpTime = new DateTime();
                            }
                        }
                        catch (Exception)
                        {
                            _ntpTime = new DateTime();
                            _readTimeCounter = 60 + new Random().Next(60, 300);
                        }
                    }
                    finally
                    {
                        // Runs even after a failed query, so PcTime then uses the previous offset.
                        _pcTime = pcTime;
                    }
                }
            }
            finally
            {
                _execute = false;
            }
           
        }

        public static DateTime GetNetworkTime()
        {
            var ntpData = new byte[48];

            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

            // Only the first resolved address is used; a DNS failure throws and is handled in
            // OnSec.
            var addresses = Dns.GetHostEntry("pool.ntp.org").AddressList;

            //The UDP port number assigned to NTP is 123
            var ipEndPoint = new IPEndPoint(addresses[0], 123);
            //NTP uses UDP
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A lost reply ends the poll after 3 s instead of blocking the timer thread.
            socket.ReceiveTimeout = 3000;

            socket.Connect(ipEndPoint);

            socket.Send(ntpData);
            // The reply overwrites the request buffer.
            socket.Receive(ntpData);
            socket.Close();

            //Offset to get to the "Transmit Timestamp" field (time at which the reply 
            //departed the server for the client, in 64-bit timestamp format."
            const byte serverReplyTime = 40;

            //Get the seconds part
            ulong intPart = (ulong)ntpData[serverReplyTime] << 24 |
                            (ulong)ntpData[serverReplyTime + 1] << 16 |
                            (ulong)ntpData[serverReplyTime + 2] << 8 |
                            (ulong)ntpData[serverReplyTime + 3];

            //Get the seconds fraction
            ulong fractPart = (ulong)ntpData[serverReplyTime + 4] << 24 |
                            (ulong)ntpData[serverReplyTime + 5] << 16 |
                            (ulong)ntpData[serverReplyTime + 6] << 8 |
                            (ulong)ntpData[serverReplyTime + 7];

            // The fraction counts units of 1/2^32 s; for example, 0x80000000 adds 500 ms.
            var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            
            //**UTC** time
            var networkDateTime = new DateTime(1900, 1, 1).AddMilliseconds((long)milliseconds);

            return networkDateTime;
        }

    }
}

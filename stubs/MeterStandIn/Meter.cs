// Stand-in for the gas meter and its USB/IP adapter (a device stand-in): the registers the service tool reads and
// writes, with values computed from the meter's own clock and a steady flow (daily, ten-day and yearly swings), and
// state changed by writes.
using System;
using System.Collections.Generic;
using System.Text;
using Modbus.Utility;

namespace MeterStandIn
{
    class Meter
    {
        /// <summary>
        /// Made and Verified are fixed dates. Every run counts operating time, time since
        /// verification and the archive records from the same start, not from the history of a
        /// particular meter.
        /// </summary>
        static readonly DateTime Made = new DateTime(2019, 3, 1), Verified = new DateTime(2023, 3, 14);
        // Work flow (m3/h): a mean with daily, ten-day and yearly swings (amplitude, period h, peak h after Made).
        const double Q0 = 1.2;
        static readonly double[] Amp = { 0.4, 0.2, 0.3 }, Period = { 24, 240, 8766 }, Peak = { 18, 0, 7680 };
        /// <summary>
        /// Temperature is a constant in this stub, so readings, K and every archive record show the
        /// same value, while a real meter measures it.
        /// </summary>
        const int FaultSeconds = 12000, Temp = 125, AdapterSn = 310245; // Temp in tenths of a degree

        public bool Sensor;
        public int Size = 2; // size index: G4; from G60 (8) on flows are in thousandths
        byte _addr;
        readonly int _ver, _gv; // reported version; version whose registers exist (101 is a 55 without flags)
        readonly int _sn;
        // Stored holding values: 8..9 pressure, 10 Z, 25 time zone (minutes), 27..28 gas day (UTC), 119, 124..127.
        // The clock runs in UTC: input 10..15 show it with the time zone, input 28..33 and holding 104..109 as UTC.
        readonly ushort[] _h = new ushort[128];
        readonly List<(DateTime T, int Code)> _events = new List<(DateTime, int)>(); // newest first, 100 kept
        int _password, _restores, _licRefused;
        bool _unlocked, _batteryOff = true, _pcTime, _ntpTime;
        TimeSpan _clockShift;
        DateTime _batteryStart = Made, _hourDate;
        int _pcb = 0x0020; // board type 2; bit 0x0400 is the Qmin check

        public Meter(byte address, int version)
        {
            _addr = address;
            _ver = version;
            _gv = version == 101 ? 55 : version;
            // The serial number is derived from the address given at construction and does not
            // change when the address is rewritten later, unlike a real meter, whose serial is its
            // own.
            _sn = 21050000 + address;
            _h[8] = 101325 & 0xFFFF; _h[9] = 101325 >> 16; _h[10] = 10000;
            _h[25] = (ushort)(_gv >= 64 ? 180 : 0);
            _h[27] = (ushort)(_gv >= 64 ? 7 : 10); // gas day starts 10:00 local
            _h[119] = 2; _h[124] = 700; _h[125] = 10; _h[126] = 20; _h[127] = 200;
            var u = Utc;
            _hourDate = u.Date;
            int[] codes = { 29, 15, 14, 21, 22, 18, 19, 4, 3, 33, 32, 12, 11, 8, 2, 1, 0, 28 };
            // The event log starts full with 100 generated entries, one every 4567 minutes back
            // from now, cycling through a fixed code list, instead of events that actually
            // happened. AddEvent later pushes new entries in front and drops the last one, so the
            // count stays at 100.
            for (int k = 0; k < 100; k++) _events.Add((u.AddMinutes(-(k + 1) * 4567), codes[k % codes.Length]));
        }

        DateTime Utc { get { return DateTime.UtcNow + _clockShift; } }
        int Tz { get { return (short)_h[25]; } }
        int GasUtc { get { return _h[27] * 60 + _h[28]; } }
        /// <summary>
        /// With the sensor flag set, pressure is a constant in this stub rather than a measured
        /// value. Z is then derived from it and holding register 124 instead of coming from stored
        /// register 10.
        /// </summary>
        int Pressure { get { return Sensor ? 102825 : _h[8] | _h[9] << 16; } }
        double Z { get { return Sensor ? 1 - Pressure * _h[124] / 4e10 : _h[10] / 10000.0; } }
        double K { get { return Pressure / 101325.0 * 293.15 / (273.15 + Temp / 10.0) / Z; } }
        int HwFlags { get { return 0x0103 | (Sensor ? 2 : 1) << 5; } } // counter type 0x01, sensor set 1 (2 with pressure), comparator
        static double Hours(DateTime t) { return Math.Max(0, (t - Made).TotalHours); }
        static double Flow(DateTime t) { return Wave(t, false); }
        static double Vw(DateTime t) { return Wave(t, true); } // the integral of Flow from Made

        static double Wave(DateTime t, bool integral)
        {
            double x = Hours(t), v = integral ? x : 1;
            for (int i = 0; i < 3; i++)
            {
                double w = 2 * Math.PI / Period[i];
                v += Amp[i] * (integral ? (Math.Sin(w * (x - Peak[i])) + Math.Sin(w * Peak[i])) / w : Math.Cos(w * (x - Peak[i])));
            }
            return Q0 * v;
        }
        static int Secs(DateTime t, DateTime from) { return t > from ? (int)(t - from).TotalSeconds : 0; }
        int BatteryMonths(DateTime u) { return (int)((u - _batteryStart).TotalDays / 30.44); }
        static int At(List<int> m, int k) { return k < m.Count ? m[k] & 0xFFFF : 0; }
        static void Add32(List<int> m, long v) { m.Add((int)(v & 0xFFFF)); m.Add((int)(v >> 16 & 0xFFFF)); }
        static void AddTime(List<int> m, DateTime t) { m.AddRange(new[] { t.Second, t.Minute, t.Hour, t.Day, t.Month, t.Year }); }
        static long Frac(double v, double scale) { return (long)((v - Math.Floor(v)) * scale); }
        static int Swap(int w) { return (w & 0xFF) << 8 | (w >> 8 & 0xFF); }

        public byte[] Handle(byte[] f)
        {
            byte id = f[0], fn = f[1];
            bool adapter = id == 32;
            if (!adapter && id != 0 && id != _addr) return null;
            int a = f[2] << 8 | f[3], n = f[4] << 8 | f[5], err = 0;
            var r = new List<byte> { id, fn };
            lock (this)
            {
                var u = Utc;
                if (fn == 16)
                {
                    var v = new ushort[n];
                    for (int i = 0; i < n && 8 + 2 * i < f.Length - 2; i++) v[i] = (ushort)(f[7 + 2 * i] << 8 | f[8 + 2 * i]);
                    err = n < 1 || n > 123 || f[6] != 2 * n ? 3 : adapter ? AdapterWrite(a, v) : Write(a, v, u);
                    for (int i = 2; i < 6; i++) r.Add(f[i]);
                }
                else if (n < 1 || n > 125) err = 3;
                else
                {
                    r.Add((byte)(2 * n));
                    for (int i = 0; i < n && err == 0; i++)
                    {
                        int x = adapter ? AdapterRead(fn == 4, a + i) : fn == 4 ? In(a + i, u) : Hold(a + i, u);
                        if (x < 0) err = 2;
                        r.Add((byte)(x >> 8));
                        r.Add((byte)x);
                    }
                }
            }
            if (err != 0) r = new List<byte> { id, (byte)(fn | 0x80), (byte)err };
            r.AddRange(ModbusUtility.CalculateCrc(r.ToArray()));
            return r.ToArray();
        }

        // Input registers 0..42: volumes, times, battery, K, temperature, flows, version, pressure, hardware flags, Z.
        List<int> Main(DateTime u)
        {
            var m = new List<int>();
            double k = K, vw = Vw(u), q = Flow(u);
            Add32(m, (long)(k * vw)); Add32(m, Frac(k * vw, 1e9));
            Add32(m, Secs(u, Made)); Add32(m, FaultSeconds); Add32(m, Secs(u, Verified));
            AddTime(m, u.AddMinutes(Tz));
            m.Add(Math.Max(0, 96 - BatteryMonths(u)));
            Add32(m, (long)Math.Round(k * 1000));
            m.Add(Temp);
            Add32(m, (long)vw); Add32(m, Frac(vw, 1e9));
            double fs = Size > 7 ? 1e3 : 1e6;
            Add32(m, (long)(q * fs));
            m.Add(Size);
            m.Add(_ver);
            AddTime(m, u);
            Add32(m, Pressure);
            m.Add(3650 - 3 * BatteryMonths(u));
            m.Add(HwFlags); m.Add(0x1205); m.Add(1); // flags, extended flags (ARU, TDC, 2 channels, HS00C55G), region
            Add32(m, (long)(k * q * fs));
            m.Add((int)Math.Round(Z * 10000));
            return m;
        }

        int In(int r, DateTime u)
        {
            if (r < 43)
            {
                int need = r < 28 ? 0 : r < 34 ? 64 : r < 37 ? 85 : r == 37 ? 92 : r < 40 ? 109 : 113;
                return _gv < need ? -1 : At(Main(u), r);
            }
            if (r >= 85 && r < 100) return _gv < 130 ? -1 : Hw(r);
            var first = new DateTime(u.Year, u.Month, 1);
            if (r >= 100 && r < 295) // month records, 15 registers each, i months back
            {
                var t = first.AddMonths(-(r - 100) / 15).AddMinutes(GasUtc);
                var m = new List<int>();
                if (t <= u)
                {
                    double v = K * Vw(t);
                    m.AddRange(new[] { t.Year, t.Month, t.Day, t.Hour, t.Minute });
                    Add32(m, Frac(v, 1e9)); Add32(m, (long)v);
                    Add32(m, Secs(t, Made)); Add32(m, FaultSeconds); Add32(m, Secs(t, Verified));
                }
                return At(m, (r - 100) % 15);
            }
            if (r >= 300 && r < 300 + 6 * (_gv < 122 ? 90 : 100))
            {
                var e = _events[(r - 300) / 6];
                return At(new List<int> { e.T.Year, e.T.Month, e.T.Day, e.T.Hour, e.T.Minute, e.Code }, (r - 300) % 6);
            }
            // Day records of the current and two previous months: from v64 17 of 30 registers a day from 3000,
            // before that 13 a day from 1000, 500 a month.
            bool nw = _gv >= 64;
            int o = r - (nw ? 3000 : 1000), size = nw ? 1000 : 500, step = nw ? 30 : 13;
            if (o >= 0 && o < 3 * size && o % size / step < 31 && o % size % step < (nw ? 17 : 13))
            {
                var mo = first.AddMonths(o / size - 2);
                int d = o % size / step;
                var t = d < DateTime.DaysInMonth(mo.Year, mo.Month) ? mo.AddDays(d).AddMinutes(GasUtc) : DateTime.MaxValue;
                return At(Record(t, 24, nw, u), o % size % step);
            }
            o = r - 6000; // hour records of the date last written to 121..122
            if (_gv >= 88 && o >= 0 && o < 24 * 30 && o % 30 < 17) return At(Record(_hourDate.AddHours(o / 30), 1, true, u), o % 30);
            return -1;
        }

        // An archive record taken at t (UTC): [status,] date, time, P, T, K, standard and work volume[, max flow, event bits].
        List<int> Record(DateTime t, double span, bool full, DateTime u)
        {
            var m = new List<int>();
            if (t > u || t < Made) return m; // empty slot: zeros
            if (full) m.Add(1);
            m.AddRange(new[] { t.Year, t.Month << 8 | t.Day, t.Hour << 8 | t.Minute });
            Add32(m, Pressure);
            m.Add(Temp);
            m.Add((int)Math.Round(K * 1000));
            foreach (double v in new[] { K * Vw(t), Vw(t) })
            {
                m.Add((int)Frac(v, 1e4));
                Add32(m, (long)v);
            }
            if (full)
            {
                double max = 0;
                long bits = 0;
                for (int i = 0; i <= 12; i++) max = Math.Max(max, Flow(t.AddHours(-span * i / 12)));
                foreach (var e in _events) if (e.T <= t && e.T > t.AddHours(-span) && e.Code < 32) bits |= 1L << e.Code;
                m.Add((int)Math.Round(max * 1000));
                Add32(m, bits);
            }
            return m;
        }

        // PO id (85..92: version, CRC, 12 bytes of text) and HWConfig (93..99).
        int Hw(int r)
        {
            var id = Encoding.ASCII.GetBytes("GASMTR-v" + _ver.ToString("D4"));
            var crc = ModbusUtility.CalculateCrc(id);
            switch (r)
            {
                case 85: return 7;
                case 86: return crc[0] | crc[1] << 8;
                case 93: return crc[1] | crc[0] << 8;
                case 94: return 3;
                case 95: return _ver / 100;
                case 96: return _ver % 100;
                case 97: return HwFlags;
                case 98: return 0x1205;
                case 99: return _pcb;
                default: return id[(r - 87) * 2] | id[(r - 87) * 2 + 1] << 8;
            }
        }

        int Hold(int r, DateTime u)
        {
            int g = (GasUtc + Tz + 1440) % 1440;
            if (r >= 25 && r <= 28 || r >= 104 && r <= 109) { if (_gv < 64) return -1; }
            else if (r == 21 || r == 22) { if (_gv < 55) return -1; }
            switch (r)
            {
                case 1: return _addr;
                case 2: return _sn & 0xFFFF;
                case 3: return _sn >> 16;
                case 11: return _unlocked ? 0xD822 : 0;
                case 21: return g / 60;
                case 22: return g % 60;
                case 119: return _gv < 72 ? -1 : _h[119];
                case 124: case 125: case 126: return _gv < 113 ? -1 : _h[r];
                case 127: return _gv < 128 ? -1 : _h[127];
            }
            if (r < 29) return _h[r];
            if (r >= 96 && r <= 99) return (int)(Mix((ulong)_sn * 977 + (ulong)(u - Made).Days) >> 16 * (r - 96)) & 0xFFFF;
            if (r >= 100 && r <= 103) return Swap((int)(Request(u) >> (48 - 16 * (r - 100))));
            if (r >= 104 && r <= 109) return new[] { u.Second, u.Minute, u.Hour, u.Day, u.Month, u.Year }[r - 104];
            return -1;
        }

        bool Writable(int r)
        {
            return r <= 1 || r >= 8 && r <= 14 || r >= 15 && r <= 20 && _gv < 64 || (r == 21 || r == 22) && _gv >= 55
                || (r == 25 || r == 27 || r == 28 || r >= 104 && r <= 109) && _gv >= 64 || r >= 98 && r <= 103
                || r == 119 && _gv >= 72 || r == 120 || (r == 121 || r == 122) && _gv >= 88
                || r >= 124 && r <= 126 && _gv >= 113 || r == 127 && _gv >= 128;
        }

        // Registers that only work as a whole command (address, passwords, battery reset, restore code, hour date).
        static bool Command(int r) { return r <= 1 || r >= 11 && r <= 14 || r >= 98 && r <= 103 || r == 121 || r == 122; }

        // 0: done; 2: not writable here; 3: bad value; 4: locked (password not given).
        int Write(int a, ushort[] v, DateTime u)
        {
            int n = v.Length;
            for (int i = 0; i < n; i++) if (!Writable(a + i)) return 2;
            uint x = v[0] | (n > 1 ? (uint)v[1] << 16 : 0u);
            if (a == 0 && n == 2)
            {
                // (1, addr) needs the address unprotected (user flag 0x02) or an unlock; (0xA301, 0xD600|addr) always works.
                bool plain = v[0] == 1 && v[1] < 256, keyed = v[0] == 0xA301 && v[1] >> 8 == 0xD6;
                int na = v[1] & 0xFF;
                if (!plain && !keyed || na == 0 || na > 247 || na == 32) return 3;
                if (plain && (_h[119] & 2) == 0 && !_unlocked) return 4;
                _addr = (byte)na;
                return 0;
            }
            if (a == 11 && n == 2)
            {
                _unlocked = x == (uint)_password;
                return 0;
            }
            if (a == 98 && n == 6)
            {
                if (_batteryOff) AddEvent(u, 34);
                _batteryOff = false;
                return 0;
            }
            if (a == 100 && n == 4)
            {
                ulong code = 0;
                foreach (var w in v) code = code << 16 | (uint)Swap(w);
                if (code != ~Request(u)) return 3;
                _password = 0;
                _unlocked = false;
                _restores++;
                AddEvent(u, 9);
                return 0;
            }
            if (a == 121 && n == 2)
            {
                DateTime d;
                if (!TryDate(v[0], v[1] >> 8, v[1] & 0xFF, 0, 0, 0, out d)) return 3;
                _hourDate = d;
                return 0;
            }
            if (!_unlocked) return 4;
            if (a == 13 && n == 2)
            {
                _password = (int)x;
                if (x == 0) AddEvent(u, 9);
                return 0;
            }
            for (int i = 0; i < n; i++) if (Command(a + i)) return 3;

            // Time is written in UTC (104..109; before v64 at 15..20, where there is no time zone).
            var h = (ushort[])_h.Clone();
            int[] t = { u.Second, u.Minute, u.Hour, u.Day, u.Month, u.Year };
            int g = (GasUtc + Tz + 1440) % 1440, gh = g / 60, gm = g % 60, tb = _gv < 64 ? 15 : 104, cmd = -1;
            bool timeSet = false, gasLocal = false;
            for (int i = 0; i < n; i++)
            {
                int r = a + i;
                if (r >= tb && r < tb + 6) { t[r - tb] = v[i]; timeSet = true; }
                else if (r == 21) { gh = v[i]; gasLocal = true; }
                else if (r == 22) { gm = v[i]; gasLocal = true; }
                else if (r == 120) cmd = v[i];
                else h[r] = v[i];
            }
            if (gasLocal)
            {
                if (gh > 23 || gm > 59) return 3;
                int gu = (gh * 60 + gm - (short)h[25] + 2880) % 1440;
                h[27] = (ushort)(gu / 60);
                h[28] = (ushort)(gu % 60);
            }
            DateTime nt = u;
            if (timeSet && !TryDate(t[5], t[4], t[3], t[2], t[1], t[0], out nt) || h[27] > 23 || h[28] > 59 || h[10] == 0
                || Math.Abs((short)h[25]) > 840 || cmd != -1 && cmd != 0x1068 && (_gv < 130 || cmd != 0x15A8 && cmd != 0x14A8))
                return 3;
            var codes = new List<int>();
            for (int r = 8; r < 128; r++)
            {
                int c = h[r] == _h[r] ? -1 : r <= 10 || r >= 124 && r <= 126 ? 8 : r == 127 ? 30 : r == 25 ? 11 : r == 27 || r == 28 ? 12 : -1;
                if (c >= 0 && !codes.Contains(c)) codes.Add(c);
            }
            foreach (int c in codes) AddEvent(u, c);
            Array.Copy(h, _h, h.Length);
            if (timeSet)
            {
                _clockShift = nt - DateTime.UtcNow;
                AddEvent(Utc, 11);
            }
            if (cmd == 0x1068)
            {
                _batteryStart = u;
                AddEvent(u, 0);
            }
            else if (cmd >= 0)
            {
                _pcb = cmd == 0x15A8 ? _pcb | 0x400 : _pcb & ~0x400;
                AddEvent(u, cmd == 0x15A8 ? 36 : 35);
            }
            return 0;
        }

        void AddEvent(DateTime u, int code)
        {
            _events.Insert(0, (u, code));
            _events.RemoveAt(_events.Count - 1);
        }

        static bool TryDate(int y, int mo, int d, int h, int mi, int s, out DateTime t)
        {
            t = default(DateTime);
            if (y < 2000 || y > 2099 || mo < 1 || mo > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo) || h > 23 || mi > 59 || s > 59)
                return false;
            t = new DateTime(y, mo, d, h, mi, s);
            return true;
        }

        // The request code changes each day of the meter's clock and after each restore; the restore code is its
        // bitwise complement.
        ulong Request(DateTime u) { return Mix((ulong)_sn << 24 ^ (ulong)_restores << 16 ^ (ulong)(u - Made).Days); }

        static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15;
            z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9;
            z = (z ^ z >> 27) * 0x94D049BB133111EB;
            return z ^ z >> 31;
        }

        // The adapter: no licence (date and period 0, no operations), every licence code refused (269 reads 1).
        int AdapterRead(bool input, int r)
        {
            if (!input) return -1;
            // Error bits: 0 licence period over by PC time, 2 PC time not given, 5 no NTP time.
            int[] regs = { 0, 0, 0, 0, (_pcTime ? 1 : 4) | (_ntpTime ? 0 : 32), Math.Min(_licRefused, 255), 0, 0,
                AdapterSn & 0xFFFF, AdapterSn >> 16, 2, 3, 1, 1 };
            return r >= 256 && r < 270 ? regs[r - 256] : -1;
        }

        int AdapterWrite(int a, ushort[] v)
        {
            if (a == 272 && v.Length == 8)
            {
                _licRefused++;
                return 0;
            }
            if (a == 281 && (v.Length == 3 || v.Length == 6))
            {
                _pcTime = true;
                _ntpTime = v.Length == 6;
                return 0;
            }
            return 2;
        }
    }
}

// Stand-in for ZKTeco's SDK wrapper (libzkfpcsharp.dll) and the ZK9500 reader, which no registry
// serves: only the zkfp2 members that Reader calls. The environment variable ZK9500_PRINT names a
// file that is the print on the glass: unset, no reader is connected; the file missing, no finger
// is placed; the file present, its bytes are the captured template.
using System;
using System.IO;
using System.Threading;

namespace libzkfpcsharp
{
    public static class zkfp2
    {
        const int NoImage = -8;
        static int handles;

        static string Print
        {
            get { return Environment.GetEnvironmentVariable("ZK9500_PRINT"); }
        }

        public static int Init() { return 0; }

        public static int Terminate() { return 0; }

        public static int GetDeviceCount() { return string.IsNullOrEmpty(Print) ? 0 : 1; }

        public static IntPtr OpenDevice(int index)
        {
            return index < GetDeviceCount() ? new IntPtr(Interlocked.Increment(ref handles)) : IntPtr.Zero;
        }

        public static int CloseDevice(IntPtr handle) { return 0; }

        /// <summary>1015 is the USB vendor and product id; 1 and 2 are the image width and height.</summary>
        public static int GetParameters(IntPtr handle, int code, byte[] value, ref int size)
        {
            byte[] answer;
            if (code == 1015) answer = new byte[] { 0x55, 0x1B, 0x24, 0x01 };
            else if (code == 1) answer = BitConverter.GetBytes(300);
            else if (code == 2) answer = BitConverter.GetBytes(400);
            else return -1;
            if (size < answer.Length) return -1;
            Buffer.BlockCopy(answer, 0, value, 0, answer.Length);
            size = answer.Length;
            return 0;
        }

        public static int AcquireFingerprint(IntPtr device, byte[] image, byte[] template, ref int size)
        {
            string file = Print;
            if (string.IsNullOrEmpty(file)) return -1;
            byte[] print;
            try { print = File.ReadAllBytes(file); }
            catch (FileNotFoundException) { return NoImage; }
            catch (DirectoryNotFoundException) { return NoImage; }
            if (print.Length == 0 || print.Length > size) return -1;
            Buffer.BlockCopy(print, 0, template, 0, print.Length);
            size = print.Length;
            return 0;
        }

        public static IntPtr DBInit() { return new IntPtr(Interlocked.Increment(ref handles)); }

        public static int DBFree(IntPtr matcher) { return 0; }

        /// <summary>The share of equal bytes, position by position, over the longer template, 0 to 100.</summary>
        public static int DBMatch(IntPtr matcher, byte[] first, byte[] second)
        {
            if (first == null || second == null) return -1;
            int length = Math.Max(first.Length, second.Length), same = 0;
            if (length == 0) return 0;
            for (int i = 0; i < Math.Min(first.Length, second.Length); i++)
                if (first[i] == second[i]) same++;
            return same * 100 / length;
        }

        /// <summary>Each byte of the merged template is the value that at least two of the three share,
        /// else the first's.</summary>
        public static int DBMerge(IntPtr matcher, byte[] first, byte[] second, byte[] third, byte[] merged, ref int size)
        {
            int length = Math.Min(first.Length, Math.Min(second.Length, third.Length));
            if (length == 0 || length > size) return -1;
            for (int i = 0; i < length; i++)
                merged[i] = second[i] == third[i] ? second[i] : first[i];
            size = length;
            return 0;
        }
    }
}

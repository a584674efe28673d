/*
 * Wraps a native fingerprint scanner SDK for capturing, comparing and merging fingerprint
 * templates. LoadSdk must run before the constructor so the native library is already loaded from
 * the application directory. The constructor initializes the SDK, opens the first device that
 * reports the expected identity, creates a matcher handle and sizes the image buffer. Capture
 * reads templates from the device, while Score and Merge use only the matcher. Every buffer
 * holding print data is zeroed after use, and Dispose frees the matcher, then the device, then the
 * SDK, each only if it was acquired.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using libzkfpcsharp;

internal sealed class Reader : IDisposable
{
    public const int MatchThreshold = 55;

    IntPtr device;
    IntPtr matcher;
    bool initialized;
    /// <summary>
    /// Width times height from device parameters 1 and 2; each is limited to 1..1024, so the buffer
    /// is at most 1,048,576 bytes.
    /// </summary>
    readonly int imageSize;

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

    public static void LoadSdk()
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        // Changes the working directory for the whole process, not just this call.
        Directory.SetCurrentDirectory(directory);
        if (LoadLibraryEx(Path.Combine(directory, "libzkfp.dll"), IntPtr.Zero, 0x1100u) == IntPtr.Zero)
        {
            // The error code is available because the import sets SetLastError.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public Reader()
    {
        if (zkfp2.Init() != 0)
        {
            throw new StationException(
                "The scanner could not start. Check the USB connection and driver.");
        }
        // Set only after Init succeeds, so Dispose calls Terminate only when Init did.
        initialized = true;

        try
        {
            device = OpenZk9500();

            matcher = zkfp2.DBInit();
            if (matcher == IntPtr.Zero)
            {
                throw new StationException("The fingerprint matcher could not start.");
            }

            imageSize = checked(Dimension(1) * Dimension(2));
        }
        catch
        {
            // Frees whatever was acquired before the failure; handles that are still zero are
            // skipped.
            Dispose();
            throw;
        }
    }

    static IntPtr OpenZk9500()
    {
        int count = zkfp2.GetDeviceCount();
        // Tries each device in index order and returns the first one whose parameter 1015 equals
        // one of the two accepted byte patterns; any other opened handle is closed before the next
        // index.
        for (int index = 0; index < count; index++)
        {
            IntPtr handle = zkfp2.OpenDevice(index);
            if (handle == IntPtr.Zero)
            {
                continue;
            }

            byte[] value = new byte[4];
            int valueSize = value.Length;
            if (zkfp2.GetParameters(handle, 1015, value, ref valueSize) == 0 &&
                valueSize == value.Length &&
                (BitConverter.ToString(value) == "55-1B-24-01" ||
                 BitConverter.ToString(value) == "1B-55-01-24"))
            {
                return handle;
            }
            zkfp2.CloseDevice(handle);
        }

        throw new StationException(
            "The ZK9500 could not be opened. Reconnect it and check its Windows driver.");
    }

    int Dimension(int parameter)
    {
        byte[] value = new byte[4];
        int valueSize = value.Length;
        int result = zkfp2.GetParameters(device, parameter, value, ref valueSize);
        // Decoded even when the call fails; the check below rejects that case.
        int dimension = BitConverter.ToInt32(value, 0);
        if (result != 0 || valueSize != value.Length ||
            dimension < 1 || dimension > 1024)
        {
            throw new StationException("The scanner returned an invalid image size.");
        }
        return dimension;
    }

    public byte[] Capture(int waitSeconds = 16)
    {
        bool waitForRelease = false;
        return Capture(waitSeconds, ref waitForRelease);
    }

    /// <summary>
    /// When waitForRelease is true, captures are ignored until four consecutive -8 results; any
    /// other result resets the count. The flag is then cleared through ref, so the caller's
    /// variable shows that the finger was lifted. If time runs out first, the call ends with
    /// PRINT_LIFT.
    /// </summary>
    public byte[] Capture(int waitSeconds, ref bool waitForRelease)
    {
        byte[] image = new byte[imageSize];
        byte[] template = new byte[2048];
        try
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int clearCount = 0;
            do
            {
                int size = template.Length;
                int result = zkfp2.AcquireFingerprint(device, image, template, ref size);
                // Results -8, -9, -12 and 0 keep polling; any other code stops the capture at
                // once.
                if (result != -8 && result != -9 &&
                    result != -12 &&
                    result != 0)
                {
                    throw new StationException(
                        "The scanner stopped responding. Reconnect it and try again.");
                }

                // Wait for four no-image reads in a row before accepting a new print.
                if (waitForRelease)
                {
                    clearCount = result == -8 ? clearCount + 1 : 0;
                    if (clearCount == 4)
                    {
                        waitForRelease = false;
                    }
                }
                else if (result == 0 && size > 0 && size <= template.Length)
                {
                    byte[] captured = new byte[size];
                    Buffer.BlockCopy(template, 0, captured, 0, size);
                    return captured;
                }
                // With the default 16 seconds this allows roughly 100 polls; the do-while makes at
                // least one read even when waitSeconds is zero or negative.
                Thread.Sleep(150);
            }
            while (stopwatch.Elapsed.TotalSeconds < waitSeconds);

            if (waitForRelease)
            {
                throw new StationException(
                    "Lift off the scanner, then place the requested print.", "PRINT_LIFT");
            }

            throw new StationException(
                "No readable fingerprint was captured. Place your finger flat and try again.",
                "NO_FINGERPRINT");
        }
        finally
        {
            // Runs on both return and throw; the returned template is a separate copy and is not
            // cleared.
            Clear(image);
            Clear(template);
        }
    }

    public int Score(byte[] first, byte[] second)
    {
        // Negative values are errors; any other score is returned unchanged for the caller to
        // compare.
        int score = zkfp2.DBMatch(matcher, first, second);
        if (score < 0)
        {
            throw new StationException("The fingerprint matcher returned an error.");
        }
        return score;
    }

    public byte[] Merge(byte[][] samples)
    {
        byte[] merged = new byte[2048];
        try
        {
            int mergedSize = merged.Length;
            // Only the first three samples are used; an array with fewer than three throws
            // IndexOutOfRangeException.
            if (zkfp2.DBMerge(matcher, samples[0], samples[1], samples[2], merged,
                    ref mergedSize) != 0 ||
                mergedSize <= 0 || mergedSize > merged.Length)
            {
                throw new StationException(
                    "The three samples could not be combined. Start enrollment again.");
            }

            byte[] template = new byte[mergedSize];
            Buffer.BlockCopy(merged, 0, template, 0, mergedSize);
            return template;
        }
        finally
        {
            Clear(merged);
        }
    }

    public static void Clear(byte[] bytes)
    {
        Array.Clear(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Each handle is reset after release, so calling Dispose again does nothing.
    /// </summary>
    public void Dispose()
    {
        if (matcher != IntPtr.Zero)
        {
            zkfp2.DBFree(matcher);
            matcher = IntPtr.Zero;
        }
        if (device != IntPtr.Zero)
        {
            zkfp2.CloseDevice(device);
            device = IntPtr.Zero;
        }
        if (initialized)
        {
            zkfp2.Terminate();
            initialized = false;
        }
    }
}

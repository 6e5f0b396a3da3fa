using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FRStack.Tests;

/// <summary>
/// A pseudo-terminal pair: the code under test opens Path as its serial port, and the test plays
/// the SteppIR controller on the other side, taking the 11-byte frames and sending status frames.
/// </summary>
public sealed class Pty : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);

    readonly FileStream master;
    readonly BlockingCollection<byte[]> frames = new();
    volatile bool disposed;

    public Pty()
    {
        int fd = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
        Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0, "no pseudo-terminal");
        Path = Marshal.PtrToStringAnsi(ptsname(fd));
        master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        new Thread(Read) { IsBackground = true }.Start();
    }

    public string Path { get; }

    void Read()
    {
        var bytes = new List<byte>();
        var buffer = new byte[64];
        while (!disposed)
        {
            int n;
            try { n = master.Read(buffer, 0, buffer.Length); }
            catch (IOException) { Thread.Sleep(50); continue; } // no side open
            bytes.AddRange(buffer.Take(n));
            while (bytes.Count >= 11)
            {
                frames.Add(bytes.Take(11).ToArray());
                bytes.RemoveRange(0, 11);
            }
        }
    }

    /// <summary>The next frame the controller got, or null after the wait.</summary>
    public byte[] NextFrame(int ms = 5000) => frames.TryTake(out byte[] frame, ms) ? frame : null;

    /// <summary>Waits for a frame of this command and direction, passing over the others.</summary>
    public byte[] Expect(char command, int direction = 0)
    {
        string what = $"a '{command}' frame";
        return Convert.FromHexString(Wait.For(ms => NextFrame(ms) is byte[] f ? Convert.ToHexString(f) : null,
            hex => hex.Substring(14, 4) == $"{direction:X2}{(int)command:X2}", what));
    }

    /// <summary>Sends the controller's status: frequency, motor flags, direction and autotrack bits.</summary>
    public void Status(int freq, int flags, int stat)
    {
        int f = freq / 10;
        Send(0x40, 0x41, 0, (byte)(f >> 16), (byte)(f >> 8), (byte)f, (byte)flags, (byte)stat, (byte)'2', (byte)'5', 0x0D);
    }

    public void Send(params byte[] bytes)
    {
        master.Write(bytes);
        master.Flush();
    }

    public void Dispose()
    {
        disposed = true;
    }
}

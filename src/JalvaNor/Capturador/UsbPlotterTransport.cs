/*
 * Opens the plotter's device path for writing with CreateFileW and pushes the payload through
 * WriteFile in 4096-byte pieces, copied into one reused buffer. After each write it reports the
 * running byte total to progress. Cancellation is checked before every piece and surfaces as
 * OperationCanceledException rather than as a partial count, so a caller that needs the bytes sent
 * so far keeps the last progress value. The handle is closed whether the send finishes, fails or
 * is cancelled.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace JalvaNor.Capturador;

/// <summary>
/// Writes a job to the plotter's USB printer interface. .NET Framework's FileStream refuses device
/// paths, so the device is opened through kernel32.
/// </summary>
public static class UsbPlotterTransport
{
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    private const int ChunkSize = 4096;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(
        string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(IntPtr file, byte[] buffer, int count, out int written, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static int Send(UsbPlotterInfo device, byte[] payload, CancellationToken token, Action<int> progress)
    {
        var handle = CreateFileW(device.DevicePath, GenericWrite, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        // CreateFileW reports failure as INVALID_HANDLE_VALUE, which is -1, not zero.
        if (handle == new IntPtr(-1))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var total = 0;
            // WriteFile as declared here always reads from index 0, so each piece is copied to the
            // start of this one buffer.
            var chunk = new byte[ChunkSize];
            while (total < payload.Length)
            {
                // Checked between chunks, so a cancel stops the job after the chunk being written.
                token.ThrowIfCancellationRequested();
                // For a 10000-byte payload the pieces are 4096, 4096 and 1808 bytes.
                var count = Math.Min(ChunkSize, payload.Length - total);
                Buffer.BlockCopy(payload, total, chunk, 0, count);
                if (!WriteFile(handle, chunk, count, out var written, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The total advances by what WriteFile reports, so after a short write the
                // remaining bytes are copied again on the next pass.
                total += written;
                progress(total);
            }

            // An empty payload skips the loop and returns 0, though the device was still opened.
            return total;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}

partial class FileHandler
{
    /// <summary>
    /// Writes count bytes of buffer from index on to the open handle; returns the number written,
    /// 0 when WriteFile fails.
    /// </summary>
    public unsafe int Write(byte[] buffer, int index, int count)
    {
        int written = 0;
        fixed (byte* pBuffer = buffer)
        {
            if (!WriteFile(handle, pBuffer + index, count, &written, 0))
                return 0;
        }
        return written;
    }
}

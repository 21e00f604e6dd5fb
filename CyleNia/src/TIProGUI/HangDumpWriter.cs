namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Writes a dump of this process to path, stopping before maxBytes. HangDumper.Write is the
    /// real one.
    /// </summary>
    public delegate HangDumpWriteResult HangDumpWriter(string path, long maxBytes);
}

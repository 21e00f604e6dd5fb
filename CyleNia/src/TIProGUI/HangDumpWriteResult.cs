namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What a HangDumpWriter did: success with a detail line, or the error.
    /// </summary>
    public class HangDumpWriteResult
    {
        public bool Succeeded { get; private set; }
        public string Error { get; private set; }
        public string Detail { get; private set; }

        public static HangDumpWriteResult Ok(string detail)
        {
            return new HangDumpWriteResult { Succeeded = true, Detail = detail };
        }

        public static HangDumpWriteResult Fail(string error)
        {
            return new HangDumpWriteResult { Succeeded = false, Error = error };
        }
    }
}

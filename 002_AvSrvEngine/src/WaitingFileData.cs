namespace AvSrvEngine
{
    /// <summary>
    /// A file the service waits on before scanning it (the element of AvServiceEng.WaitingFiles).
    /// </summary>
    public class WaitingFileData
    {
    }
}

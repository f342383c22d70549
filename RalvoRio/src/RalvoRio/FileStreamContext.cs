/*
 * Holds per-stream state: a user name, two NAPIStream references, two flags and OpenCount, which
 * IncrementCounter and DecrementCounter change by one; Dispose releases nothing.
 */
namespace RalvoRio;

public class FileStreamContext : System.IDisposable
{
    public string UserName = "";

    public int OpenCount;

    public NAPIStream hStream;

    public NAPIStream napiStream;

    public bool HadUploadLimitError;

    public bool NewCreateFIle;

    public FileStreamContext()
    {
        OpenCount = 0;
        hStream = null;
    }

    public void IncrementCounter()
    {
        OpenCount++;
    }

    public void DecrementCounter()
    {
        OpenCount--;
    }

    public void Dispose()
    {
    }
}

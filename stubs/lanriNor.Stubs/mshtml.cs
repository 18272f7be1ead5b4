// Stand-in for the MSHTML interop assembly (the browser's document interop), which is not served.
namespace mshtml
{
    public interface HTMLDocument
    {
        object getElementById(string v);
    }

    public interface HTMLInputElement
    {
        string value { get; set; }
    }
}

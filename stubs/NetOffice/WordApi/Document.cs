// Stand-in for NetOffice.WordApi.Documents, Document, PageSetup, Range, Font and WebOptions: each
// member forwarded to the Word object it wraps through COM late binding.
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi;

public class Documents : ComProxy
{
    internal Documents(object comObject) : base(comObject)
    {
    }

    /// <summary>Opens a document; the arguments are Word's Documents.Open arguments in its order.</summary>
    public Document Open(object fileName, object confirmConversions, object readOnly, object addToRecentFiles,
        object passwordDocument, object passwordTemplate, object revert, object writePasswordDocument,
        object writePasswordTemplate, object format, object encoding, object visible)
        => Open(fileName, confirmConversions, readOnly, addToRecentFiles, passwordDocument, passwordTemplate, revert,
            writePasswordDocument, writePasswordTemplate, format, encoding, visible, Type.Missing);

    public Document Open(object fileName, object confirmConversions, object readOnly, object addToRecentFiles,
        object passwordDocument, object passwordTemplate, object revert, object writePasswordDocument,
        object writePasswordTemplate, object format, object encoding, object visible, object openAndRepair)
        => new(Com.Open(fileName, confirmConversions, readOnly, addToRecentFiles, passwordDocument, passwordTemplate,
            revert, writePasswordDocument, writePasswordTemplate, format, encoding, visible, openAndRepair));
}

/// <summary>
/// PageSetup, Content and WebOptions wrap a new proxy on each read, and disposing the Document
/// releases only its own COM object, so each of those stays until disposed or collected, unlike
/// NetOffice, which disposes child proxies along with their parent.
/// </summary>
public class Document : ComProxy
{
    internal Document(object comObject) : base(comObject)
    {
    }

    public PageSetup PageSetup => new(Com.PageSetup);

    /// <summary>The document's main text.</summary>
    public Range Content => new(Com.Content);

    public WebOptions WebOptions => new(Com.WebOptions);

    public void SaveAs2(string fileName, WdSaveFormat fileFormat) => Com.SaveAs2(fileName, (int)fileFormat);

    public void Close(bool saveChanges) => Com.Close(saveChanges);
}

public class PageSetup : ComProxy
{
    internal PageSetup(object comObject) : base(comObject)
    {
    }

    public float TopMargin
    {
        get => Com.TopMargin;
        set => Com.TopMargin = value;
    }

    public float BottomMargin
    {
        get => Com.BottomMargin;
        set => Com.BottomMargin = value;
    }

    public float LeftMargin
    {
        get => Com.LeftMargin;
        set => Com.LeftMargin = value;
    }

    public float RightMargin
    {
        get => Com.RightMargin;
        set => Com.RightMargin = value;
    }
}

public class Range : ComProxy
{
    internal Range(object comObject) : base(comObject)
    {
    }

    public Font Font => new(Com.Font);
}

public class Font : ComProxy
{
    internal Font(object comObject) : base(comObject)
    {
    }

    public float Size
    {
        get => Com.Size;
        set => Com.Size = value;
    }
}

public class WebOptions : ComProxy
{
    internal WebOptions(object comObject) : base(comObject)
    {
    }

    public int PixelsPerInch
    {
        get => Com.PixelsPerInch;
        set => Com.PixelsPerInch = value;
    }

    public bool AllowPNG
    {
        get => Com.AllowPNG;
        set => Com.AllowPNG = value;
    }
}

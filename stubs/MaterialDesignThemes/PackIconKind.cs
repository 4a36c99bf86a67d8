// Stand-in for MaterialDesignThemes.Wpf.PackIconKind: only the icon names that the App uses.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertCircleOutline,
    Assistant,
    AutoFix,
    CheckCircle,
    ClipboardCheckOutline,
    CogOutline,
    ContentDuplicate,
    Error,
    FileCabinet,
    FileDocumentMultipleOutline,
    FileDocumentOutline,
    FileTreeOutline,
    FolderOpenOutline,
    HandBackRightOutline,
    History,
    HomeOutline,
    Identifier,
    PlaylistCheck,
    RayStartArrow,
    TextRecognition,
}

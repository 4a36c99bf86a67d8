// Stand-in for MaterialDesignThemes.Wpf.PackIconKind: only the icon names that the App uses.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertCircleOutline,
    AssistantOutline,
    AutoFix,
    CheckCircle,
    ClipboardCheckOutline,
    CogOutline,
    ContentDuplicate,
    Error,
    FileCabinetOutline,
    FileDocumentMultipleOutline,
    FileDocumentOutline,
    FileTreeOutline,
    FolderOzonOutline,
    HandBackRightOutline,
    HistoryCircularOutline,
    HomeOutline,
    IdentifierOutline,
    PlaylistCheck,
    RayStartArrow,
    TextRecognition
}

/*
 * Empty message records that signal a forgot-password window opening, succeeding and closing.
 */
namespace EasyGeneratePaper.App.ViewModels;

public sealed record OpenForgotPasswordWindowMessage;
public sealed record ForgotPasswordSuccessMessage;
public sealed record CloseForgotPasswordWindowMessage;

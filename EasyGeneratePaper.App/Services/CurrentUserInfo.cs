/*
 * Immutable value record of a user's number, phone, name and subject.
 */
namespace EasyGeneratePaper.App.Services;

public sealed record CurrentUserInfo(string UserNumber, string Phone, string UserName, string Subject);

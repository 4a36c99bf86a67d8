/*
 * Gives each operation outcome an explicit integer value, with Success at zero.
 */
namespace EasyGeneratePaper.Services.Common
{
    /// <summary>
    /// 操作结果码
    /// </summary>
    public enum ResultCode
    {
        Success = 0,
        InvalidInput = 1,
        UserNotFound = 2,
        PasswordIncorrect = 3,
        UserAlreadyExists = 4,
        UserNumberAlreadyExists = 5,
        EmailMismatch = 6,
        /// <summary>
        /// Sits apart at 99, leaving values 7 through 98 unassigned.
        /// </summary>
        DatabaseError = 99
    }
}

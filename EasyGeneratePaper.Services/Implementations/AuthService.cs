/*
 * Checks a login request and returns a result object instead of throwing. Data-annotation
 * validation runs first. The trimmed phone is then used to fetch the user from the repository, and
 * the stored password is checked with PasswordHasher. On success the user's profile fields are
 * copied into a LoginResult, and each failure maps to its own ResultCode.
 */
using System.ComponentModel.DataAnnotations;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations
{
    /// <summary>
    /// 认证服务（Repository + ServiceResult）
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly IUserRepository _userRepository;
        private readonly ILogger<AuthService> _logger;

        public AuthService(IUserRepository userRepository, ILogger<AuthService> logger)
        {
            _userRepository = userRepository;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<ServiceResult<LoginResult>> LoginAsync(LoginRequest request)
        {
            // A non-null string here is the first validation message; it becomes the InvalidInput
            // message and no repository call is made.
            var invalid = Validate(request);
            if (invalid is not null)
                return ServiceResult<LoginResult>.Fail(ResultCode.InvalidInput, invalid);

            // Trimmed after validation so that surrounding spaces do not affect the lookup; the
            // same trimmed value appears in every log line below.
            var phone = request.Phone.Trim();

            try
            {
                var user = await _userRepository.GetByUserNumberAsync(phone);
                if (user is null)
                {
                    _logger.LogWarning("登录失败：手机号 {Phone} 未注册", phone);
                    return ServiceResult<LoginResult>.Fail(ResultCode.UserNotFound, "该手机号未注册");
                }

                if (!PasswordHasher.Verify(request.Password, user.Password))
                {
                    _logger.LogWarning("登录失败：手机号 {Phone} 密码错误", phone);
                    return ServiceResult<LoginResult>.Fail(ResultCode.PasswordIncorrect, "密码错误");
                }

                _logger.LogInformation("用户登录成功：UserId={UserId}, Phone={Phone}", user.Id, phone);

                return ServiceResult<LoginResult>.Ok(new LoginResult
                {
                    UserId = user.Id,
                    UserName = user.UserName,
                    UserNumber = user.UserNumber,
                    Phone = user.Phone,
                    Email = user.Email,
                    Subject = user.Subject,
                    LoginTime = DateTime.Now
                }, "登录成功");
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the password check lands here and is reported
                // as DatabaseError, so the caller never receives the exception itself.
                _logger.LogError(ex, "登录查询数据库异常：Phone={Phone}", phone);
                return ServiceResult<LoginResult>.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
            }
        }

        private static string? Validate<T>(T model) where T : class
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(model);
            // validateAllProperties true checks every annotated property, not only Required ones;
            // only the first error message is returned, with a fixed fallback text when that
            // message is null.
            if (!Validator.TryValidateObject(model, context, results, validateAllProperties: true))
                return results.FirstOrDefault()?.ErrorMessage ?? "输入内容不合法";

            return null;
        }
    }
}

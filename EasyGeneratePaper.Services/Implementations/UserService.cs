/*
 * Handles user accounts on top of `IUserRepository`: registration with uniqueness checks, lookup
 * by phone or id, and password reset gated by a phone-plus-email identity check. Each public
 * method checks its input first, either through DataAnnotations in `Validate` or with explicit
 * blank checks. It then wraps repository calls in a try/catch that turns any exception into a
 * `DatabaseError` result, so failures come back as `ServiceResult` values and are not thrown.
 * Passwords are stored as `PasswordHasher.Hash` output, and `ToDto` projects entities without the
 * password. `ResetPasswordAsync` and `ValidateIdentityAsync` share `FindUserByIdentityAsync`, so
 * both report the same not-found and mismatch errors.
 */
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

public class UserService : IUserService
{
    private readonly IUserRepository _userRepository;
    private readonly ILogger<UserService> _logger;

    public UserService(IUserRepository userRepository, ILogger<UserService> logger)
    {
        _userRepository = userRepository;
        _logger = logger;
    }

    public async Task<ServiceResult<UserDto>> RegisterAsync(RegisterRequest request)
    {
        // Model validation runs before any repository call, so invalid input never reaches the
        // database.
        var validationError = Validate(request);
        if (validationError != null)
        {
            return ServiceResult<UserDto>.Fail(ResultCode.InvalidInput, validationError);
        }

        // Null-conditional trims: a missing phone or user number stays null, and the uniqueness
        // check for it is skipped.
        string phone = request.Phone?.Trim();
        string userNumber = request.UserNumber?.Trim();

        try
        {
            // 手机号唯一性校验
            if (!string.IsNullOrWhiteSpace(phone))
            {
                var existingByPhone = await _userRepository.GetByPhoneAsync(phone);
                if (existingByPhone != null)
                {
                    _logger.LogWarning("注册失败：手机号 {Phone} 已注册", phone);
                    return ServiceResult<UserDto>.Fail(ResultCode.UserAlreadyExists, "该手机号已注册");
                }
            }

            // 工号唯一性校验
            if (!string.IsNullOrWhiteSpace(userNumber))
            {
                // The phone check comes first, so a request that clashes on both phone and user
                // number reports the phone error.
                var existingByNumber = await _userRepository.GetByUserNumberAsync(userNumber);
                if (existingByNumber != null)
                {
                    _logger.LogWarning("注册失败：工号 {UserNumber} 已被使用", userNumber);
                    return ServiceResult<UserDto>.Fail(ResultCode.UserNumberAlreadyExists, "该工号已被使用");
                }
            }

            var user = new SystemUser
            {
                UserName = request.UserName.Trim(),
                UserNumber = phone,
                Phone = phone,
                Email = request.Email?.Trim(),
                Subject = request.Subject?.Trim(),
                Password = PasswordHasher.Hash(request.Password)
            };

            await _userRepository.InsertAsync(user);

            _logger.LogInformation(
                "用户注册成功：UserId={UserId}, Phone={Phone}, UserNumber={UserNumber}",
                user.Id, phone, userNumber);

            // The returned DTO comes from the entity just inserted.
            return ServiceResult<UserDto>.Ok(ToDto(user), "注册成功");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册用户时数据库访问异常：Phone={Phone}", phone);
            return ServiceResult<UserDto>.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
        }
    }

    public async Task<ServiceResult<UserDto>> GetByPhoneAsync(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return ServiceResult<UserDto>.Fail(ResultCode.InvalidInput, "手机号不能为空");
        }

        try
        {
            var normalizedPhone = phone.Trim();
            var user = await _userRepository.GetByPhoneAsync(normalizedPhone);
            // An unknown phone is a success result with null data, not a failure. Callers must
            // check the data for null.
            return ServiceResult<UserDto>.Ok(user == null ? null : ToDto(user));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "按手机号查询用户时数据库访问异常");
            return ServiceResult<UserDto>.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
        }
    }

    /// <summary>
    /// No input check on `id`; an unknown id also returns success with null data.
    /// </summary>
    public async Task<ServiceResult<UserDto>> GetByIdAsync(long id)
    {
        try
        {
            var user = await _userRepository.GetByIdAsync(id);
            return ServiceResult<UserDto>.Ok(user == null ? null : ToDto(user));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "按 Id 查询用户时数据库访问异常：Id={Id}", id);
            return ServiceResult<UserDto>.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
        }
    }

    /// <inheritdoc />
    public async Task<ServiceResult> ResetPasswordAsync(ResetPasswordRequest request)
    {
        var validationError = Validate(request);
        if (validationError != null)
        {
            return ServiceResult.Fail(ResultCode.InvalidInput, validationError);
        }

        string phone = request.Phone.Trim();
        string email = request.Email.Trim();

        try
        {
            // ① 校验 手机号 + 邮箱（内部统一做存在性 / 匹配性校验）
            var (user, error) = await FindUserByIdentityAsync(phone, email);
            // A non-null error always comes with a null user, so `user` is only dereferenced after
            // this check.
            if (error != null)
            {
                return error;
            }

            // ② 更新本地库
            user.Password = PasswordHasher.Hash(request.NewPassword);
            // The new password is hashed the same way as at registration before the entity is
            // saved.
            await _userRepository.UpdateAsync(user);

            _logger.LogInformation("密码重置成功：UserId={UserId}, Phone={Phone}", user.Id, phone);

            return ServiceResult.Ok("密码重置成功");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重置密码时数据库访问异常：Phone={Phone}", phone);
            return ServiceResult.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
        }
    }

    /// <inheritdoc />
    public async Task<ServiceResult> ValidateIdentityAsync(string phone, string email)
    {
        // These are plain string parameters with no DataAnnotations, so blank values are rejected
        // explicitly, phone first.
        if (string.IsNullOrWhiteSpace(phone)) return ServiceResult.Fail(ResultCode.InvalidInput, "请输入注册手机号");
        if (string.IsNullOrWhiteSpace(email)) return ServiceResult.Fail(ResultCode.InvalidInput, "请输入注册邮箱");

        phone = phone.Trim();
        email = email.Trim();

        try
        {
            var (_, error) = await FindUserByIdentityAsync(phone, email);
            if (error != null)
            {
                return error;
            }

            // Success carries no message; only identity existence and match are confirmed, and
            // nothing is changed.
            return ServiceResult.Ok(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "验证身份时数据库访问异常：Phone={Phone}", phone);
            return ServiceResult.Fail(ResultCode.DatabaseError, "数据库访问异常，请稍后重试");
        }
    }

    /// <summary>
    /// 统一校验用户是否存在、注册邮箱是否匹配（不区分大小写）。
    /// </summary>
    private async Task<(SystemUser user, ServiceResult error)> FindUserByIdentityAsync(string phone, string email)
    {
        // Receives values that are already trimmed; the phone lookup decides not-found before the
        // email is compared.
        var user = await _userRepository.GetByPhoneAsync(phone);
        if (user == null)
        {
            _logger.LogWarning("找回密码失败：手机号 {Phone} 未注册", phone);
            return (null, ServiceResult.Fail(ResultCode.UserNotFound, "该手机号未注册"));
        }

        if (string.IsNullOrWhiteSpace(user.Email)
            || !string.Equals(user.Email.Trim(), email, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("找回密码失败：手机号 {Phone} 的注册邮箱不匹配", phone);
            return (null, ServiceResult.Fail(ResultCode.EmailMismatch, "手机号与注册邮箱不匹配"));
        }

        return (user, null);
    }

    /// <summary>
    /// Copies only profile fields; the entity's `Password` hash is never copied to the DTO.
    /// </summary>
    private static UserDto ToDto(SystemUser user)
    {
        // 注意：**绝对不要** 把 user.Password 带出去
        return new UserDto
        {
            Id = user.Id,
            UserName = user.UserName,
            UserNumber = user.UserNumber,
            Phone = user.Phone,
            Email = user.Email,
            Subject = user.Subject
        };
    }

    private static string Validate<T>(T model) where T : class
    {
        var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        var ctx = new System.ComponentModel.DataAnnotations.ValidationContext(model);
        // `validateAllProperties: true` checks every validation attribute, not just required ones.
        bool ok = System.ComponentModel.DataAnnotations.Validator.TryValidateObject(model, ctx, results, validateAllProperties: true);
        if (!ok)
        {
            // Only the first failure message is returned; the generic text is used when that
            // result has no message.
            return results.FirstOrDefault()?.ErrorMessage ?? "输入内容不合法";
        }
        return null;
    }
}

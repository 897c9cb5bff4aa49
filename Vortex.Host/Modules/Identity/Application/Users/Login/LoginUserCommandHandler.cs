/*
 * Checks a username and password against the stored hash. On a match it issues a JWT that carries
 * the user's id, is signed with HMAC-SHA256 and is valid for seven days from now in UTC.
 */
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Application.Users.Login;

/// <summary>
/// Signs the token with the same Authentication settings that Program.cs validates it against.
/// </summary>
public sealed class LoginUserCommandHandler(
    IUserRepository userRepository,
    IPasswordHasher<User> passwordHasher,
    IConfiguration configuration) : ICommandHandler<LoginUserCommand, string>
{
    private static readonly Error InvalidCredentials = new("Users.InvalidCredentials", "Wrong username or password.");

    public async Task<Result<string>> Handle(LoginUserCommand request, CancellationToken cancellationToken)
    {
        var user = await userRepository.GetByUsernameAsync(request.Username, cancellationToken);
        // An unknown name and a wrong password give the same error, so the answer does not tell
        // which one failed. Only Failed is refused, so a SuccessRehashNeeded result still signs
        // in.
        if (user == null ||
            passwordHasher.VerifyHashedPassword(user, user.PasswordHash, request.Password) == PasswordVerificationResult.Failed)
        {
            return Result.Failure<string>(InvalidCredentials);
        }

        // The secret is turned into key bytes as UTF-8, and the same Authentication section
        // supplies the issuer and audience. The ! only silences the null warning, so a missing key
        // makes GetBytes throw here.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Authentication:SecretKey"]!));
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = configuration["Authentication:Issuer"],
            Audience = configuration["Authentication:Audience"],
            Claims = new Dictionary<string, object> { [ClaimTypes.INTERNAL_ID] = user.Id.ToString() },
            Expires = DateTime.UtcNow.AddDays(7),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
        });

        return Result.Success(token);
    }
}

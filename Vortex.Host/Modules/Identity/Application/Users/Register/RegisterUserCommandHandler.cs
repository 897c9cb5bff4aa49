/*
 * Registers a user. It refuses blank fields and a taken username, hashes the password with the
 * Identity hasher, stages the user and saves through the unit of work, then answers the new id.
 */
using Microsoft.AspNetCore.Identity;
using Vortex.Modules.Identity.Application.Abstractions;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Application.Users.Register;

public sealed class RegisterUserCommandHandler(
    IUserRepository userRepository,
    IIdentityUnitOfWork unitOfWork,
    IPasswordHasher<User> passwordHasher) : ICommandHandler<RegisterUserCommand, Guid>
{
    public async Task<Result<Guid>> Handle(RegisterUserCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
        {
            return Result.Failure<Guid>(new Error("Users.Empty", "Username and password are required."));
        }

        // The unique Username index in IdentityDbContext backs this lookup at the database.
        if (await userRepository.GetByUsernameAsync(request.Username, cancellationToken) != null)
        {
            return Result.Failure<Guid>(new Error("Users.UsernameTaken", "The username is taken."));
        }

        var user = User.Create(request.Username, string.IsNullOrWhiteSpace(request.DisplayName) ? request.Username : request.DisplayName);
        // HashPassword takes the user instance, so the user is created first and the hash is set
        // on it afterwards.
        user.SetPasswordHash(passwordHasher.HashPassword(user, request.Password));

        userRepository.Add(user);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The id is made by Guid.NewGuid in User.Create, so it is known without reading anything
        // back after the save.
        return Result.Success(user.Id);
    }
}

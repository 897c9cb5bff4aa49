/*
 * Defines command and handler contracts over MediatR that return Result or Result<T>, and makes
 * domain events MediatR notifications so the unit of work can publish them.
 */
using MediatR;

namespace Vortex.Shared.Kernel;

public interface ICommand : IRequest<Result>;

public interface ICommand<T> : IRequest<Result<T>>;

public interface ICommandHandler<TCommand> : IRequestHandler<TCommand, Result>
    where TCommand : ICommand;

public interface ICommandHandler<TCommand, T> : IRequestHandler<TCommand, Result<T>>
    where TCommand : ICommand<T>;

public interface IDomainEvent : INotification;

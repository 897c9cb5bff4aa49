namespace Vortex.Shared.Kernel;

public abstract class Entity<TId>
{
    protected Entity(TId id) => Id = id;

    public TId Id { get; private set; }
}

/// <summary>
/// Keeps the domain events it raises until the unit of work has saved and dispatched them.
/// </summary>
public abstract class AggregateRoot<TId> : Entity<TId>
{
    private readonly List<IDomainEvent> _domainEvents = new();

    protected AggregateRoot(TId id) : base(id) { }

    protected void RaiseDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);

    public IReadOnlyList<IDomainEvent> GetDomainEvents() => _domainEvents.ToList();

    public void ClearDomainEvents() => _domainEvents.Clear();
}

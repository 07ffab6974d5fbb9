using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;
namespace PublishingERP.Presentation;

/// <summary>Executes in the local company (ADR-055). Master-data operations run inside a session transaction named after the command; all others run as they are.</summary>
public sealed class LocalCommandGateway : ICommandGateway
{
    public static LocalCommandGateway Instance { get; } = new();

    public object? Execute(ErpSession session, Delegate operation, object?[] args, Func<object?> local)
    {
        var name = SessionCommands.Ensure(operation.Method);
        // Only MasterDataService operations run in a transaction, named after the checked command.
        if (operation.Target is not MasterDataService) return local();
        return session.Transaction.Run(name, local);
    }
}

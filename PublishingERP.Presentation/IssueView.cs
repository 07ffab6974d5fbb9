using System;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One pending document, shaped for «بانتظار الصرف».</summary>
public sealed record PendingIssueView(
    string SourceId,
    string Number,
    string Date,
    string Party,
    string Type,
    string Items,
    string Copies,
    string State,
    string? IssueId,
    bool IsPrepared,
    string Location);

/// <summary>The few words the issue pages share, so «بانتظار الصرف» and «إذن الصرف» agree.</summary>
public static class IssueText
{
    /// <summary>
    /// The text key follows the enum name, so renaming a state needs a matching text entry.
    /// </summary>
    public static string State(IssueState state) => Texts.Get("WhIssue.State." + state);

    public static string StateOf(ErpSession s, string documentId)
    {
        var issue = s.Kernel.Documents.Find(documentId);
        // An unknown id yields an empty string rather than an error.
        return issue is null ? "" : State(s.Warehouse.StateOf(issue));
    }

    /// <summary>The day an order left its shelf: the day it was posted, or its own date until then.</summary>
    public static DateOnly DeliveredOn(Document issue)
        => issue.Posted is null ? issue.Date : DateOnly.FromDateTime(issue.Posted.AtUtc.ToLocalTime());

    /// <summary>The party on an order; with none, the cash customer.</summary>
    public static string Party(ErpSession s, Document d)
        => d.PartnerId is not null
            ? VoucherText.PartyName(s, d.PartnerId)
            : Texts.Get("Sale.CashCustomer");
}

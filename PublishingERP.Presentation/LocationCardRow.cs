namespace PublishingERP.Presentation;

/// <summary>Display row for the Locations register book.</summary>
public sealed record LocationCardRow(string Code, string Name, string Kind, string Partner, string Items);

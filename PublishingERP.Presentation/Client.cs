/*
 * Defines the cloud failure kinds and an exception that carries one, plus an optional limit, and
 * turns them into operator text from the Texts catalog through Display.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>
/// Server is the default kind and, with any unmapped value, shows the raw message through
/// ErrorText; each other member maps to its own text.
/// </summary>
public enum CloudFailure
{ Server, SessionExpired, UpdateRequired, ActivationInvalid, TooManyAttempts, ActivationRevoked, DeviceLimit,
  /// <summary>
  /// For PosLimit and WebLimit, a null or non-positive Limit selects the "None" text. For example,
  /// Limit 0 gives Pos.License.None, while Limit 3 gives Pos.License.Full formatted with 3.
  /// </summary>
  WarehouseLimit, ReadOnly, Unreachable, Unlicensed, PosLimit, WebLimit, UsersLimit, LocalCode }

public sealed class CloudException : Exception
{
  /// <summary>
  /// Failure defaults to Server, so a message-only exception shows as a server error. Limit is read
  /// only by the limit kinds, where null counts as 0.
  /// </summary>
  public CloudException(string message, CloudFailure failure = CloudFailure.Server, int? limit = null) : base(message)
  { Failure = failure; Limit = limit; }
  public CloudFailure Failure { get; }
  /// <summary>The chosen quantity a refused change ran past.</summary>
  public int? Limit { get; }
  /// <summary>What to show the operator.</summary>
  public string Display => Failure switch
  {
    CloudFailure.Unreachable => Texts.Get("Cloud.Unreachable"),
    CloudFailure.UpdateRequired => Texts.Get("Cloud.UpdateRequired"),
    CloudFailure.SessionExpired => Texts.Get("Cloud.SessionExpired"),
    CloudFailure.ActivationInvalid => Texts.Get("Cloud.Activation.Wrong"),
    CloudFailure.TooManyAttempts => Texts.Get("Cloud.Activation.Locked"),
    CloudFailure.ActivationRevoked => Texts.Get("Cloud.Activation.Revoked"),
    CloudFailure.ReadOnly => Texts.Get("Subscription.ReadOnly"),
    CloudFailure.Unlicensed => Texts.Get("License.ReadOnly"),
    CloudFailure.DeviceLimit => Texts.Format("License.DeviceLimit", Limit.GetValueOrDefault()),
    CloudFailure.WarehouseLimit => WarehouseLicense.Refusal(Limit.GetValueOrDefault()),
    CloudFailure.PosLimit => Limit.GetValueOrDefault() <= 0 ? Texts.Get("Pos.License.None") : Texts.Format("Pos.License.Full", Limit.GetValueOrDefault()),
    CloudFailure.WebLimit => Limit.GetValueOrDefault() <= 0 ? Texts.Get("Web.License.None") : Texts.Format("Web.License.Full", Limit.GetValueOrDefault()),
    CloudFailure.UsersLimit => Texts.Format("Subscription.UsersLimit", Limit.GetValueOrDefault()),
    CloudFailure.LocalCode => Texts.Get("License.LocalCode"),
    _ => Texts.Format("Cloud.ServerError", ErrorText.Of(Message))
  };
}

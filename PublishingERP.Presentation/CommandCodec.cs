using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;
namespace PublishingERP.Presentation;

/// <summary>
/// ERP operations as data (PROTOCOL 2).
/// <para>
/// A command is a service name, a method name, the exact parameter types and an ordered argument list. The kernel and
/// the acting user are never encoded: they travel as a marker and are bound by the host, so a caller cannot supply the
/// user by value and claim a role it does not hold.
/// </para>
/// </summary>
public static class CommandCodec
{
  /// <summary>The only wire format.</summary>
  public const int Protocol = 2;

  /// <summary>Serializer options shared by commands and results.</summary>
  public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>
  /// Encode a method call made on the client proxy. <paramref name="args"/> is as the caller supplied it — the
  /// user included, which is the point: it is replaced when the command is decoded, not encoded here.
  /// </summary>
  public static JsonObject EncodeCommand(MethodInfo method, object?[] args)
  {
    // Arguments are paired with parameters by position, so args must be at least as long as the
    // parameter list.
    var parameters = method.GetParameters();
    return new JsonObject
    {
      ["service"] = method.DeclaringType!.Name,
      ["method"] = method.Name,
      ["types"] = new JsonArray(parameters.Select(p => (JsonNode?)TypeKey(p.ParameterType.FullName)).ToArray()),
      ["args"] = new JsonArray(args.Select((a, i) => EncodeArgument(a, parameters[i].ParameterType)).ToArray())
    };
  }

  /// <summary>Kernel parts carry no data of their own; the actor is the request's, bound by the host.</summary>
  private static JsonNode? EncodeArgument(object? value, Type type)
  {
    // Kernel parts and the user are sent as markers only. Whatever value the caller passed for
    // them is dropped here.
    if (IsKernelPart(type)) return new JsonObject { ["kernel"] = type.Name };
    if (type == typeof(UserAccount)) return new JsonObject { ["actor"] = true };
    return JsonSerializer.SerializeToNode(value, type, Json);
  }

  /// <summary>A company part is a reference type from the kernel; everything else encodes as itself.</summary>
  private static bool IsKernelPart(Type type) =>
    !type.IsValueType && type != typeof(string) && !IsRecord(type) &&
    typeof(LoadedKernel).GetProperties().Any(p => p.PropertyType == type);

  /// <summary>Domain documents are records; they travel as JSON, never as references.</summary>
  private static bool IsRecord(Type type) =>
    type.GetProperty("EqualityContract", BindingFlags.Instance | BindingFlags.NonPublic) is not null;

  /// <summary>
  /// Strip the assembly version, culture and public key token from a type name, also inside type arguments.
  /// </summary>
  public static string TypeKey(string fullName) =>
    Regex.Replace(fullName ?? "", @", Version=[^,\]]+, Culture=[^,\]]+, PublicKeyToken=[^,\]]+", "");

  public static (object Service, MethodInfo Method, object?[] Args) DecodeCommand(
    ErpSession session, JsonObject command, UserAccount actor)
  {
    string service = command["service"]!.GetValue<string>(), name = command["method"]!.GetValue<string>();
    // Version, culture and key token are stripped, so clients built against other assembly
    // versions still match the same method.
    string[] types = command["types"]!.AsArray().Select(t => TypeKey(t!.GetValue<string>())).ToArray();

    // The service is found by the short type name of a session property, and the first property
    // with that name wins.
    var property = typeof(ErpSession).GetProperties()
      .FirstOrDefault(p => p.PropertyType.Name == service)
      ?? throw new InvalidOperationException($"Unknown service {service}.");
    // Same-named overloads are told apart only by their exact parameter type list.
    var method = property.PropertyType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
      .FirstOrDefault(m => m.Name == name && m.GetParameters().Select(p => TypeKey(p.ParameterType.FullName)).SequenceEqual(types))
      ?? throw new InvalidOperationException($"Unknown operation {service}.{name}.");

    // The method is checked before any argument is deserialized.
    SessionCommands.Ensure(method);

    var raw = command["args"]!.AsArray();
    // Raw arguments are read by parameter index. The marker slots keep the positions aligned with
    // the encoded list.
    var args = method.GetParameters().Select((p, i) =>
    {
      // The kernel part comes from this session's kernel and never from the wire.
      if (IsKernelPart(p.ParameterType))
        return typeof(LoadedKernel).GetProperties().First(k => k.PropertyType == p.ParameterType).GetValue(session.Kernel);
      // The acting user is always the one the host passes in, whatever the command carried.
      if (p.ParameterType == typeof(UserAccount)) return actor;
      return raw[i] is { } node ? JsonSerializer.Deserialize(node, p.ParameterType, Json) : null;
    }).ToArray();
    return (property.GetValue(session)!, method, args);
  }

  /// <summary>
  /// Documents and journal entries travel as an id or a number and are reloaded on the receiving
  /// side. These cases come before the tuple case. A (Document, int) result encodes as
  /// {"tuple":[{"document":id},{"value":3}]}.
  /// </summary>
  public static JsonNode? EncodeResult(object? value) => value switch
  {
    null => null,
    Document d => new JsonObject { ["document"] = d.Id },
    JournalEntry e => new JsonObject { ["entry"] = e.Number },
    // Tuple shapes, in whatever arity the service returns.
    System.Runtime.CompilerServices.ITuple t => new JsonObject
    {
      ["tuple"] = new JsonArray(Enumerable.Range(0, t.Length).Select(i => EncodeResult(t[i])).ToArray())
    },
    _ => new JsonObject { ["value"] = JsonSerializer.SerializeToNode(value, value.GetType(), Json) }
  };

  public static object? DecodeResult(JsonNode? node, Type type, ErpSession session)
  {
    // A void method or a null result gives null.
    if (node is null || type == typeof(void)) return null;
    var o = node.AsObject();
    // The id is resolved against the receiving session's kernel, so the caller gets that kernel's
    // instance.
    if (o["document"] is { } id) return session.Kernel.Documents.Get(id.GetValue<string>());
    if (o["entry"] is { } no) return session.Kernel.Ledger.Get(no.GetValue<long>());
    if (o["tuple"] is { } items)
    {
      var arr = items.AsArray();
      // Each item is decoded with the tuple's matching generic argument, in order.
      var args = type.GetGenericArguments().Select((f, i) => DecodeResult(arr[i], f, session)).ToArray();
      return Activator.CreateInstance(type, args);
    }
    // An object with none of the known keys decodes as null.
    return o["value"] is { } value ? JsonSerializer.Deserialize(value, type, Json) : null;
  }
}

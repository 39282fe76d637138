namespace Caseta.Agent;

// Respuestas de las órdenes: sus miembros son el JSON que recibe el hub, por eso en minúsculas.

public sealed record ErrorMessage<T>(T error);

public sealed record ListResult<T>(T items);

public sealed record PasswordResetReply<TUsuario, TClave>(TUsuario user, TClave password);

public sealed record AdminChangeReply<TUsuario, TAdmin>(TUsuario user, TAdmin admin);

public sealed record EnableChangeReply<TUsuario, TActivo>(TUsuario user, TActivo enabled);

public sealed record GatherWindowsReply<TMovidas, TPantallas>(TMovidas moved, TPantallas monitors);

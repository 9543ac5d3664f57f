/*
 * Pairs a session identifier with its secret bytes.
 */
using System;

namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedSessionBinding(Guid SessionId, byte[] SessionSecret);

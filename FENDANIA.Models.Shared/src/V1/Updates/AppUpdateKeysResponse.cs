/*
 * Immutable record pairing one app update description with its list of GUID update keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1.Updates;
public sealed record AppUpdateKeysResponse(AppUpdateResponse AppUpdate, List<Guid> UpdateKeys);

/*
 * Immutable V1 response that bundles update info, client settings, the category list and the
 * license-type list into one positional record.
 */
using FENDANIA.Models.Shared;
using System.Collections.Generic;

namespace FENDANIA.Models.Shared.V1;

public record AppSettingsReponse(
    AppUpdateInfo AppUpdateInfo,
    ClientSettings ClientSettings,
    List<SWCategory> Categories,
    List<SWLicenseType> LicenseTypes);

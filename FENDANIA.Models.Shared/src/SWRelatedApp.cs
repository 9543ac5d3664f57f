/*
 * Pairs an app name with its publisher; SWInstaller keeps a list of these as related installed
 * apps.
 */
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.Models.Shared;

public class SWRelatedApp
{
	public string? AppName { get; set; }
	public string? Publisher { get; set; }
}

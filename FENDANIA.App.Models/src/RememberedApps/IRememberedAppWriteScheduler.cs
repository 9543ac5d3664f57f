/*
 * RequestWrite takes a write action to schedule, and Complete takes no arguments.
 */
using System;

namespace FENDANIA.App.Models.RememberedApps;

public interface IRememberedAppWriteScheduler
{
	public void RequestWrite(System.Action write);
    public void Complete();
}

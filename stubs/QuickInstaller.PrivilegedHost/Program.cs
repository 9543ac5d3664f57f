// Stand-in for the elevated privileged host, which is not in the first commit. The client starts it
// elevated with PrivilegedHostStartArguments (--pipe --session --secret --client-pid --lifetime); it then
// answers the privileged-operation pipe until its lifetime ends.
using FENDANIA.PrivilegedOperations;

if (!PrivilegedHostStartArguments.TryParse(args, out var startArguments))
{
    Console.Error.WriteLine(
        "usage: --pipe <name> --session <id> --secret <base64> --client-pid <pid> --lifetime <Request|InteractiveSession|Batch>");
    return 2;
}

await new QuickInstaller.PrivilegedHost.PrivilegedHostStandIn(startArguments).RunAsync();
return 0;

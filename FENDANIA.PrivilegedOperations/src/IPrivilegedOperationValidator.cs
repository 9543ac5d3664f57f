/*
 * Judges one privileged operation request against a validation context and returns the verdict.
 */
namespace FENDANIA.PrivilegedOperations;

public interface IPrivilegedOperationValidator
{
    PrivilegedValidationResult Validate(
        PrivilegedOperationRequest request,
        PrivilegedValidationContext context);
}

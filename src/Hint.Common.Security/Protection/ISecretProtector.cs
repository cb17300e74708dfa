/*
 * Reversibly protects secret strings; Unprotect returns what Protect was given.
 */
namespace Hint.Common.Security.Protection;

public interface ISecretProtector
{
    string Protect(string textToProtect);
    string Unprotect(string protectedText);
}

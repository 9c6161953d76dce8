/*
 * Offers a choice between two roots, CurrentUser and LocalMachine.
 */
namespace VelreFen.Core;

public enum AppPolicyRegistryRoot
{
    CurrentUser,
    LocalMachine
}

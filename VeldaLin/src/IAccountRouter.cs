/*
 * What a front end without windows (/NoUi) routes commands to the accounts through. WpfAccountHost
 * tells it when an account is released, so nothing is routed to that account afterwards.
 */
namespace VeldaLin
{
    public interface IAccountRouter
    {
        void RemoveAccount(string uniqueId);
    }
}

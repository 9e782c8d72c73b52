/*
 * The account lifecycle service (AccountService) by its contract name. No caller uses a member
 * through it.
 */
namespace VeldaLin
{
    public interface IAccountService
    {
    }
}

/*
 * Results of a login check: validated, which input failed, or a problem during validation.
 */
namespace Torvozo.CashDeskPresentationLayer
{
    public enum LoginValidityEnum
    {
        Validated,
        LoginModeInvalid,
        SaleProfileInvalid,
        SaleProfilePasswordInvalid,
        UserInvalid,
        ValidationProblem
    }
}

/*
 * Cash movement kinds: in or out, each also in a foreign form.
 */
namespace MineLia.Models.Cash;

public enum CashInOutType
{
    In = 0,
    Out = 1,
    ForeignIn = 2,
    ForeignOut = 3
}

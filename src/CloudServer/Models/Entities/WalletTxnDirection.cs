namespace CloudServer.Models.Entities;

/// <summary>Sign of a wallet transaction: SignedCredits = (int)Direction * Credits.</summary>
public enum WalletTxnDirection
{
    Debit = -1,
    Credit = 1
}

using com.daldator.eqall.core.Model;
using System;
using System.Collections.Generic;

namespace com.daldator.eqall.core.Interfaces
{
    public interface IAccountService : IECallservice
    {
        /// <summary>
        /// Raised by Save for every line whose IsEnabled changed since it was loaded or last saved.
        /// The sender is the Account, the argument the new state.
        /// </summary>
        event EventHandler<bool> OnAccountActivityChanged;

        Account FindAccount(string accountId);

        List<Account> GetAccountsList();

        IEnumerable<Account> GetEnabledAccounts();

        void DeleteAccount(Account account, bool save);

        void Save();

        void ClearAccounts();
    }
}

/*
 * Contract through which an implementer supplies store, locale, title and owner-window details and
 * asks the user a yes-or-no question.
 */
using System;

namespace DeskPet
{
    /// <summary>
    /// 将 MessageBox 的所有权与状态文件路径抽象出来。
    /// </summary>
    internal interface IStorePromptHost
    {
        string StoreProductId { get; }

        string StateFolder { get; }

        string LanguageCode { get; }

        string AppTitle { get; }

        IntPtr OwnerHandle { get; }

        bool IsOwnerReady { get; }

        bool AskYesNo(string message);
    }
}

/*
 * Dispatch-only COM interface of On-prefixed callbacks with a fixed GUID. Late-bound clients reach
 * each member only by DispId 1 to 8, so these numbers must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace BelviLor
{
    [ComVisible(true)]
    [Guid("6be96d9b-bc73-4906-a404-3fcf32bb97c3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface __InteropUCControlChat
    {
        [DispId(1)] void OnTransferirDados(string asConteudo);
        [DispId(2)] void OnCopyMessage(string asConteudo);
        [DispId(3)] void OnChatLoadError(string errorMessage);
        [DispId(4)] void OnValidateContent(string content);
        [DispId(5)] void OnApply();
        [DispId(6)] void OnEscape();
        [DispId(7)] void OnPublish(string pdfPath, string titulo);
        [DispId(8)] void OnMaximizeRequest(string motivo);
    }
}

using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BelviLor {
    /// <summary>
    /// Helper class para invocar eventos de forma segura no ChatCom
    /// </summary>
    public static class ChatComEventInvoker {
        /// <summary>
        /// Invoca eventos de forma segura para eventos sem parâmetros
        /// </summary>
        public static void InvokeSafely(
            MulticastDelegate eventHandler,
            string eventName,
            string operationName) {
            // An event with no subscribers is a null delegate, and raising it does nothing.
            if (eventHandler == null) {
                return;
            }

            // Invoca cada handler separadamente para isolar erros
            Delegate[] handlers = eventHandler.GetInvocationList();
            // Walking the invocation list instead of invoking the multicast delegate directly
            // means a throwing subscriber does not stop later subscribers. Each failure produces
            // its own dialog, so three failing handlers show three dialogs in turn.
            foreach (Delegate handler in handlers) {
                try {
                    handler.DynamicInvoke();
                } catch (Exception ex) {
                    HandleHandlerError(handler, eventName, ex);
                }
            }
        }

        /// <summary>
        /// Invoca eventos de forma segura para eventos com um parâmetro
        /// </summary>
        public static void InvokeSafely<T>(
            MulticastDelegate eventHandler,
            T parameter,
            string eventName,
            string operationName) {
            // An event with no subscribers is a null delegate, and raising it does nothing.
            if (eventHandler == null) {
                return;
            }

            // Invoca cada handler separadamente para isolar erros
            Delegate[] handlers = eventHandler.GetInvocationList();
            foreach (Delegate handler in handlers) {
                try {
                    // The parameter is boxed into an object array. A handler whose signature does
                    // not match fails at run time, inside the catch below, not at compile time.
                    handler.DynamicInvoke(parameter);
                } catch (Exception ex) {
                    HandleHandlerError(handler, eventName, ex);
                }
            }
        }

        /// <summary>
        /// Invoca eventos de forma segura para eventos com dois parâmetros
        /// </summary>
        public static void InvokeSafelyWithCatch<T1, T2>(
            MulticastDelegate eventHandler,
            T1 parameter1,
            T2 parameter2,
            string eventName,
            string operationName) {
            // An event with no subscribers is a null delegate, and raising it does nothing.
            if (eventHandler == null) {
                return;
            }

            // Per-handler errors are already caught inside the loop. This outer catch only sees
            // failures from fetching the invocation list or from the error dialog itself.
            try {
                // Invoca cada handler separadamente para isolar erros
                Delegate[] handlers = eventHandler.GetInvocationList();
                foreach (Delegate handler in handlers) {
                    try {
                        handler.DynamicInvoke(parameter1, parameter2);
                    } catch (Exception ex) {
                        HandleHandlerError(handler, eventName, ex);
                    }
                }
            } catch (Exception ex) {
                ShowInvocationError(ex, operationName);
            }
        }

        /// <summary>
        /// Invoca eventos de forma segura com try-catch
        /// </summary>
        public static void InvokeSafelyWithCatch(
            MulticastDelegate eventHandler,
            string eventName,
            string operationName) {
            // InvokeSafely already catches each handler's exception, so this catch only fires for
            // errors raised outside the handlers, such as a failing dialog.
            try {
                ChatComEventInvoker.InvokeSafely(eventHandler, eventName, operationName);
            } catch (Exception ex) {
                ShowInvocationError(ex, operationName);
            }
        }

        /// <summary>
        /// Invoca eventos de forma segura com try-catch e um parâmetro
        /// </summary>
        public static void InvokeSafelyWithCatch<T>(
            MulticastDelegate eventHandler,
            T parameter,
            string eventName,
            string operationName) {
            try {
                ChatComEventInvoker.InvokeSafely(eventHandler, parameter, eventName, operationName);
            } catch (Exception ex) {
                ShowInvocationError(ex, operationName);
            }
        }

        /// <summary>
        /// Exibe mensagem de erro de forma segura
        /// </summary>
        public static void ShowInvocationError(Exception ex, string operationName) {
            // COM failures get the HRESULT as eight uppercase hex digits, for example 0x80004005,
            // because hosts usually report errors by that code rather than by message.
            if (ex is COMException comEx) {
                MessageBox.Show(
                    $"Erro COM durante {operationName}: {comEx.Message}\n\n" +
                    $"HRESULT: 0x{comEx.ErrorCode:X8}\n\n" +
                    $"Verifique se o controle está corretamente registrado e se o método está acessível.",
                    "Erro COM",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            } else {
                // The full ToString includes the stack trace and inner exceptions, so this dialog
                // can be long.
                MessageBox.Show(
                    $"Ocorreu um erro durante {operationName}:\n\n{ex.Message}\n\nTipo: {ex.GetType().Name}\n\nDetalhes: {ex}",
                    "Erro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Helper para tratar erros em handlers individuais
        /// </summary>
        private static void HandleHandlerError(Delegate handler, string eventName, Exception ex) {
            // Both DeclaringType and handler may yield null. A static lambda's declaring type can
            // lack a name, so the text may start with a bare dot, as in ".Method".
            string handlerInfo = handler?.Method != null 
                ? $"{handler.Method.DeclaringType?.Name}.{handler.Method.Name}" 
                : "Handler desconhecido";

            // DynamicInvoke wraps the handler's COMException in a TargetInvocationException.
            COMException comEx = (ex as TargetInvocationException)?.InnerException as COMException ?? ex as COMException;
            if (comEx != null) {
                // Membro não encontrado (DISP_E_MEMBERNOTFOUND) não deve quebrar o fluxo
                if (comEx.ErrorCode == unchecked((int)0x80020003)) {
                    return; // Silenciosamente ignora
                }

                MessageBox.Show(
                    $"Erro COM no handler do evento {eventName}:\n\n" +
                    $"Handler: {handlerInfo}\n\n" +
                    $"Erro: {comEx.Message}\n\n" +
                    $"HRESULT: 0x{comEx.ErrorCode:X8}",
                    "Erro COM no Handler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            } else {
                Exception innerException = ex;
                // DynamicInvoke wraps whatever a handler throws in a TargetInvocationException, so
                // the dialog unwraps one level to show the handler's own message and type instead
                // of the wrapper's.
                if (ex is TargetInvocationException tie && tie.InnerException != null) {
                    innerException = tie.InnerException;
                }

                MessageBox.Show(
                    $"Erro no handler do evento {eventName}:\n\n" +
                    $"Handler: {handlerInfo}\n\n" +
                    $"Erro: {innerException.Message}\n\n" +
                    $"Tipo: {innerException.GetType().Name}",
                    "Erro no Handler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}

/*
 * Handles the callbacks that the page script and the host make when a validation or an operation
 * finishes, and the confirm buttons of the formula and rubrica modes. A confirm step clears and
 * disables the input, shows a typing indicator and raises OnValidateContent or OnApply through
 * ValidateContent or Apply. NotifyValidationResult and NotifyOperationResult then decide, by
 * ChatUIStyle, whether to apply, re-enable the chat or keep it locked. These methods share the
 * validation-received flag, the formula-warning flag, the rubrica-pending flag held by the helper,
 * and the multi-file counters guarded by _autoAttachMultiFileLock. Failures are recorded and not
 * thrown back to the COM caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.UI;

namespace BelviLor
{
    public partial class AIController
    {
        /// <summary>
        /// Outcome of the operation started by Apply. On success, Formulas and Rubricas reset their
        /// flags and re-enable the chat, and every other style marks the substitution as done and
        /// disables it. On failure, Rubricas and Formulas re-enable the chat, and other styles only
        /// release a pending rubrica cadastro.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void NotifyOperationResult(bool sucesso)
        {
            try
            {
                // InvokeOnUI runs the block synchronously through webBrowser1.Invoke when called
                // off the UI thread, and skips it entirely once the control or the browser is
                // disposed.
                InvokeOnUI(() =>
                {
                    // Set only on the success branch of styles other than Formulas and Rubricas;
                    // the finally block copies it so that the delayed tick disables the chat a
                    // second time.
                    bool completedRubricaCadastro = false;
                    try
                    {
                        // The helper can still be null here; creating it now picks the subclass
                        // for the current ChatUIStyle before the indicator is hidden.
                        if (_chatUIHelper == null)
                        {
                            InitializeChatUIHelper();
                        }
                        _chatUIHelper.HideTypingIndicator(webBrowser1);
                        // The success or failure bubble is written before any branch below, so
                        // each outcome is shown even when a branch returns early.
                        _chatUIHelper?.InjectOperationResult(webBrowser1, "assistant", sucesso);
                        if (sucesso)
                        {
                            // Formulas and Rubricas keep the conversation open after a successful
                            // operation: the validation and pending-cadastro flags are reset, so
                            // the next proposal has to be validated again, and the chat is
                            // re-enabled.
                            if (_config?.ChatUIStyle == ChatUIStyle.Formulas || _config?.ChatUIStyle == ChatUIStyle.Rubricas)
                            {
                                _validationResultReceived = false;
                                _chatUIHelper?.SetValidationResultReceived(false);
                                _chatUIHelper?.SetRubricaCadastroPendente(false);
                                _lastAssistantMessageHadFormulaWarning = false;
                                RunEnableChatScriptAndTimer();
                                return;
                            }
                        }
                        // Reached on success only by the remaining styles.
                        // _formulaSubstitutionSuccess makes UpdateButtonState keep the input
                        // disabled from now on, except in Formulas with Submode "1".
                        if (sucesso)
                        {
                            _formulaSubstitutionSuccess = true;
                            _chatUIHelper?.SetRubricaCadastroPendente(false);
                            _chatUIHelper?.SetValidationResultReceived(false);
                            DisableChat();
                            completedRubricaCadastro = true;
                            return;
                        }
                        // Failure in Rubricas: the pending cadastro is dropped so
                        // UpdateButtonState stops locking the input, then the chat is re-enabled.
                        if (_config?.ChatUIStyle == ChatUIStyle.Rubricas)
                        {
                            _chatUIHelper?.SetRubricaCadastroPendente(false);
                            _chatUIHelper?.SetValidationResultReceived(false);
                            RunEnableChatScriptAndTimer();
                            return;
                        }
                        // Failure in Formulas: the formula warning is set back on the last
                        // assistant message and validation must be received again before the next
                        // attempt.
                        if (_config?.ChatUIStyle == ChatUIStyle.Formulas)
                        {
                            _validationResultReceived = false;
                            _chatUIHelper?.SetValidationResultReceived(false);
                            _lastAssistantMessageHadFormulaWarning = true;
                            RunEnableChatScriptAndTimer();
                            return;
                        }
                        // Failure in any other style: only a cadastro left pending by
                        // ConfirmRubricaApply is released, and UpdateButtonState recomputes the
                        // input and attach state.
                        if (_chatUIHelper?.GetRubricaCadastroPendente() == true)
                        {
                            _chatUIHelper.SetRubricaCadastroPendente(false);
                            _chatUIHelper.SetValidationResultReceived(false);
                            UpdateButtonState();
                        }
                    }
                    finally
                    {
                        // Runs on every exit of the block above, including the early returns. The
                        // indicator is hidden now and again from a one-shot 250 ms timer, so one
                        // that appears shortly after this call is removed as well.
                        _chatUIHelper?.HideTypingIndicator(webBrowser1);
                        var timer = new System.Windows.Forms.Timer();
                        timer.Interval = 250;
                        bool foiDesabilitado = completedRubricaCadastro;
                        // The tick stops and disposes its own timer first, then does nothing if
                        // the control or the browser was disposed during the wait.
                        timer.Tick += (s, _) =>
                        {
                            timer.Stop();
                            timer.Dispose();
                            if (!IsDisposed && webBrowser1 != null && !webBrowser1.IsDisposed)
                            {
                                _chatUIHelper?.HideTypingIndicator(webBrowser1);
                                if (foiDesabilitado)
                                {
                                    DisableChat();
                                }
                            }
                        };
                        timer.Start();
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by InvokeOnUI itself, is recorded and not
                // rethrown to the COM caller.
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Entry point for the host's validation answer. BeginInvoke queues the work on the UI
        /// thread and returns at once, so the caller is not held while the result is processed;
        /// IChatAttachmentContext.NotifyValidationResult routes here too.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void NotifyValidationResult(string json)
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    ProcessNotifyValidationResult(json);
                }));
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Interprets one validation answer. Blank text or JSON that fails to parse clears the
        /// received flag. Dashboard hooks get the first look, a payload with "etapa" goes back to
        /// the host unchanged, and "validated" drives the multi-file acknowledgement, the rubrica
        /// card and the Formulas apply-or-warn choice. Only paths that fall through to the end set
        /// the received flag to true.
        /// </summary>
        private void ProcessNotifyValidationResult(string json)
        {
            // BeginInvoke can run this after disposal has begun; nothing is touched then.
            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                if (_chatUIHelper == null)
                {
                    InitializeChatUIHelper();
                }

                _chatUIHelper.HideTypingIndicator(webBrowser1);

                if (string.IsNullOrWhiteSpace(json))
                {
                    _chatUIHelper?.SetValidationResultReceived(false);
                    return;
                }

                string trimmed = json.Trim();
                // In Dashboard style the helper first inspects the raw text; when it claims it,
                // any paths it extracts go to the attachment pipeline with the chat reopened, and
                // processing stops here.
                if (_config?.ChatUIStyle == ChatUIStyle.Dashboard &&
                    _chatUIHelper.TryDashboardNotifyValidationRawPaths(webBrowser1, trimmed, paths =>
                    {
                        _attachmentHandler?.RunAttachContextPipeline(paths, reopenChat: true, clearEditIntentAfterOpen: false);
                    }))
                {
                    return;
                }
                bool valido = false;
                try
                {
                    // A JSON array or scalar gives null and skips all handling below, still ending
                    // with the received flag set; malformed text throws into the catch that clears
                    // it.
                    var root = JToken.Parse(trimmed) as JObject;
                    if (root != null)
                    {
                        if (_config?.ChatUIStyle == ChatUIStyle.Dashboard &&
                            _chatUIHelper.TryDashboardNotifyValidationFromJsonObject(webBrowser1, root, paths =>
                            {
                                _attachmentHandler?.RunAttachContextPipeline(paths, reopenChat: true, clearEditIntentAfterOpen: false);
                            }))
                        {
                            return;
                        }
                        // A step message is not a final answer: the original text is raised back
                        // to the host through OnValidateContent, and the flags stay as they were.
                        var etapaToken = root["etapa"];
                        if (etapaToken != null)
                        {
                            ChatComEventInvoker.InvokeSafelyWithCatch(OnValidateContent, json, nameof(OnValidateContent), "etapa");
                            return;
                        }

                        var validatedToken = root["validated"];
                        // A missing "validated" key counts as false; a value that cannot be
                        // converted to bool throws into the catch below.
                        valido = validatedToken != null && validatedToken.Value<bool>();
                        // The lock is the same one AddAutoAttachMultiFileResult takes before
                        // enqueueing. An invalid answer skips the block and leaves the flow
                        // waiting for an acknowledgement.
                        lock (_autoAttachMultiFileLock)
                        {
                            // A valid result counts one acknowledged file; after the last one the
                            // flow is cleared and Apply is called once.
                            if (_autoAttachMultiFileTotal > 0 && valido)
                            {
                                _autoAttachMultiFileWaitingForAck = false;
                                _autoAttachMultiFileSentCount++;
                                // Example with a total of 3: AddAutoAttachMultiFileResult sends
                                // the first result; valid answers raise the count to 1 and then 2,
                                // each sending the next queued result; the third answer makes 3 >=
                                // 3, so the flow resets and Apply runs. If the queue is empty when
                                // an answer arrives, the waiting flag stays false and the next
                                // added result is sent straight away.
                                if (_autoAttachMultiFileSentCount >= _autoAttachMultiFileTotal)
                                {
                                    _autoAttachMultiFileTotal = 0;
                                    _autoAttachMultiFileResultQueue = null;
                                    _autoAttachMultiFileSentCount = 0;
                                    _chatUIHelper?.SetValidationResultReceived(true);
                                    _chatUIHelper?.HideTypingIndicator(webBrowser1);
                                    Apply();
                                    return;
                                }
                                if (_autoAttachMultiFileResultQueue != null && _autoAttachMultiFileResultQueue.Count > 0)
                                {
                                    string nextValidationResultJson = _autoAttachMultiFileResultQueue.Dequeue();
                                    _autoAttachMultiFileWaitingForAck = true;
                                    ChatComEventInvoker.InvokeSafelyWithCatch(OnValidateContent, nextValidationResultJson, nameof(OnValidateContent), "auto-attach multi próximo");
                                    return;
                                }
                            }
                        }
                        // Rubrica payloads are recognized by either key. When the helper draws the
                        // card, it also reports whether the formula warning applies and whether
                        // Apply should run.
                        if (root["rubricas"] != null || root["quantidade"] != null)
                        {
                            var rubricaCard = _chatUIHelper.TryHandleRubricaValidationResult(webBrowser1, root);
                            if (rubricaCard.Handled)
                            {
                                _lastAssistantMessageHadFormulaWarning = rubricaCard.SetFormulaWarning;
                                if (rubricaCard.CallApply)
                                {
                                    Apply();
                                }
                                return;
                            }
                        }

                        // Formulas: a valid result applies at once. An invalid one shows a failure
                        // bubble, re-enables the chat and returns before the received flag is set,
                        // so the user can send a corrected formula.
                        if (_config?.ChatUIStyle == ChatUIStyle.Formulas)
                        {
                            if (valido)
                            {
                                Apply();
                            }
                            else
                            {
                                _validationResultReceived = false;
                                _chatUIHelper?.SetValidationResultReceived(false);
                                _lastAssistantMessageHadFormulaWarning = true;
                                _chatUIHelper.HideTypingIndicator(webBrowser1);
                                _chatUIHelper?.InjectOperationResult(webBrowser1, "assistant", false);
                                RunEnableChatScriptAndTimer();
                                return;
                            }
                        }
                        else
                        {
                            // Other styles only show the outcome; the received flag is set below
                            // whatever the outcome.
                            _chatUIHelper?.InjectOperationResult(webBrowser1, "assistant", valido);
                        }
                    }
                }
                catch
                {
                    // Parse or conversion errors mark the result as not received, both in this
                    // control and in the helper.
                    _validationResultReceived = false;
                    _chatUIHelper?.SetValidationResultReceived(false);
                    return;
                }
                _validationResultReceived = true;
                _chatUIHelper?.SetValidationResultReceived(true);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Runs the page's enable-chat script now and again from a one-shot 350 ms timer, with
        /// script errors ignored both times. Nothing happens while the browser document is
        /// unavailable.
        /// </summary>
        private void RunEnableChatScriptAndTimer()
        {
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            var enableScript = ChatInputScripts.GetEnableChatScript();
            try
            {
                webBrowser1.Document.InvokeScript("eval", new[] { enableScript });
            }
            catch
            {
            }
            var t = new System.Windows.Forms.Timer();
            t.Interval = 350;
            t.Tick += (s, _) =>
            {
                t.Stop();
                t.Dispose();
                if (!IsDisposed && webBrowser1 != null && !webBrowser1.IsDisposed && webBrowser1.Document != null)
                {
                    try
                    {
                        webBrowser1.Document.InvokeScript("eval", new[] { enableScript });
                    }
                    catch
                    {
                    }
                }
            };
            t.Start();
        }

        /// <summary>
        /// Runs the page's disable-chat script once. Unlike the enable path, a failure is recorded
        /// rather than ignored.
        /// </summary>
        private void DisableChat()
        {
            if (!IsControlAndDocumentAvailable())
            {
                return;
            }
            try
            {
                webBrowser1.Document.InvokeScript("eval", new[] { ChatInputScripts.GetDisableChatScript() });
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Chamado quando o chat falha ao carregar (ex: servidor de IA não responde)
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void ChatLoadError(string errorMessage)
        {
            // An empty message is dropped. Otherwise OnChatLoadError handlers get the text, and
            // anything they throw is recorded.
            try
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    return;
                }

                OnChatLoadError?.Invoke(errorMessage);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Fecha o chat devido a erro crítico no servidor da IA
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void CloseChat()
        {
            try
            {
                InvokeOnUI(() =>
                {
                    // The control is hidden before the host is told, so the chat disappears even
                    // when no handler is attached.
                    this.Visible = false;

                    // Notificar o chamador que o chat deve ser fechado
                    if (OnChatLoadError != null)
                    {
                        OnChatLoadError("Chat fechado devido a erro no servidor da IA");
                    }
                });
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Dispara o evento OnChatLoadError de forma thread-safe, com delay para garantir que o handler esteja corretamente conectado
        /// </summary>
        private void TriggerChatLoadError(string errorMessage)
        {
            // Usa um delay para garantir que o handler esteja conectado
            // Isso é especialmente importante quando o erro ocorre durante o carregamento inicial
            try
            {
                // A one-shot WinForms timer ticks on the UI thread; disposal is checked again
                // there because it may have started during the 500 ms wait.
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 500;
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    // Invoke para garantir que roda na thread de UI
                    if (!IsDisposed && !Disposing)
                    {
                        InvokeOnUI(() => ChatLoadError(errorMessage));
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Only hides the indicator; request tracking and the sending flags are left untouched,
        /// unlike CancelCurrentResponse.
        /// </summary>
        public void CancelCurrentRequest()
        {
            _chatUIHelper?.HideTypingIndicator(webBrowser1);
        }

        /// <summary>
        /// Stops waiting for the agent's reply. A reply whose id is already tracked moves to the
        /// cancelled set, so HandleWebSocketAgentResponse drops its later events. With no reply id
        /// yet, _pendingCancelCount makes the next new request id be dropped instead. The sending
        /// flags are cleared, and the last question is put back into the input.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void CancelCurrentResponse()
        {
            try
            {
                var streamingId = _streamingState?.CurrentStreamingId;
                if (!string.IsNullOrEmpty(streamingId) && _activeRequestIds.Contains(streamingId))
                {
                    _cancelledRequestIds.Add(streamingId);
                    _activeRequestIds.Remove(streamingId);
                    // Bounds the cancelled set: past 100 ids it is emptied and only the current id
                    // is kept, so the 101st cancel leaves a set of one.
                    if (_cancelledRequestIds.Count > 100)
                    {
                        _cancelledRequestIds.Clear();
                        _cancelledRequestIds.Add(streamingId);
                    }
                }
                else
                {
                    _pendingCancelCount++;
                }

                _isSendingMessage = false;
                _isAutoMessageSending = false;

                if (_chatUIHelper != null && IsControlAndDocumentAvailable())
                {
                    _chatUIHelper.HideTypingIndicator(webBrowser1);
                }

                var lastMessage = _lastUserMessageSent;
                if (!string.IsNullOrWhiteSpace(lastMessage))
                {
                    RestoreMessageToInput(lastMessage);
                }
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Triggered by the page through hiddenAction. It works only in Formulas style and only
        /// when no send or socket connect is in progress. The input is cleared and disabled, the
        /// flags are reset, and the formula goes to the host through ValidateContent; the answer
        /// arrives in NotifyValidationResult.
        /// </summary>
        private void ConfirmFormulaSubstitution(string formulaFromDom = null)
        {
            try
            {
                if (_config?.ChatUIStyle != ChatUIStyle.Formulas)
                {
                    return;
                }
                if (_isSendingMessage || _webSocketConnecting)
                {
                    return;
                }
                if (_chatUIHelper == null || !IsControlAndDocumentAvailable())
                {
                    return;
                }

                var placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetClearInputAndSetPlaceholderScript(placeholder) });
                }
                catch
                {
                }
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetChatInputEnabledOnlyScript(false) });
                }
                catch
                {
                }

                _lastAssistantMessageHadFormulaWarning = false;
                _validationResultReceived = false;
                _chatUIHelper?.SetValidationResultReceived(false);

                string formula;
                // A formula captured by the page is normalized and copied to the clipboard here,
                // ignoring clipboard errors. Otherwise the helper copies the last formula of the
                // conversation and returns it.
                if (!string.IsNullOrWhiteSpace(formulaFromDom))
                {
                    formula = ChatUIHelperFormulas.NormalizeFormulaTextForHost(formulaFromDom);
                    try
                    {
                        Clipboard.SetText(formula);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    formula = _chatUIHelper.CopyLastFormulaToClipboard(webBrowser1);
                }

                // When no formula is found nothing is sent, and the input stays disabled by the
                // script above.
                if (!string.IsNullOrEmpty(formula))
                {
                    _chatUIHelper.ShowTypingIndicator(webBrowser1, "Pensando");
                    ValidateContent(formula);
                }
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// The page passes the rubrica as base64 text, which is decoded as UTF-8 JSON and handed to
        /// the host through ValidateContent. Bad base64 or an empty decoded result returns
        /// silently, before the input is touched.
        /// </summary>
        private void ConfirmRubricaValidate(string rubricaJsonBase64)
        {
            try
            {
                if (_config?.ChatUIStyle != ChatUIStyle.Rubricas)
                {
                    return;
                }
                if (_isSendingMessage || _webSocketConnecting)
                {
                    return;
                }
                if (_chatUIHelper == null || !IsControlAndDocumentAvailable())
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(rubricaJsonBase64))
                {
                    return;
                }

                string rubricaJson;
                try
                {
                    var bytes = Convert.FromBase64String(rubricaJsonBase64);
                    rubricaJson = Encoding.UTF8.GetString(bytes);
                }
                catch (Exception)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(rubricaJson))
                {
                    return;
                }

                var placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetClearInputAndSetPlaceholderScript(placeholder) });
                }
                catch
                {
                }
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetChatInputEnabledOnlyScript(false) });
                }
                catch
                {
                }

                _validationResultReceived = false;
                _chatUIHelper?.SetValidationResultReceived(false);
                _chatUIHelper.ShowTypingIndicator(webBrowser1, "Pensando");
                ValidateContent(rubricaJson);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Raises OnApply and then marks a rubrica cadastro as pending. While it is pending,
        /// UpdateButtonState keeps the input disabled, until NotifyOperationResult clears the flag.
        /// </summary>
        private void ConfirmRubricaApply()
        {
            try
            {
                if (_config?.ChatUIStyle != ChatUIStyle.Rubricas)
                {
                    return;
                }
                if (_isSendingMessage || _webSocketConnecting)
                {
                    return;
                }
                if (_chatUIHelper == null || !IsControlAndDocumentAvailable())
                {
                    return;
                }

                var placeholder = GetPersonalizationValue(p => p.Placeholder, "Pergunte ao Assistente Domínio IA");
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetClearInputAndSetPlaceholderScript(placeholder) });
                }
                catch
                {
                }
                try
                {
                    webBrowser1.Document.InvokeScript("eval", new object[] { ChatInputScripts.GetSetChatInputEnabledOnlyScript(false) });
                }
                catch
                {
                }

                _chatUIHelper.ShowTypingIndicator(webBrowser1, "Pensando");
                Apply();
                _chatUIHelper?.SetRubricaCadastroPendente(true);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }

        /// <summary>
        /// Renders the similar-rubrica list, kept by the helper from the last result, as a new
        /// assistant message. No request leaves the control, and an ongoing send does not block it.
        /// </summary>
        private void ConfirmRubricaListSimilar()
        {
            try
            {
                if (_config?.ChatUIStyle != ChatUIStyle.Rubricas)
                {
                    return;
                }
                if (_chatUIHelper == null || !IsControlAndDocumentAvailable())
                {
                    return;
                }

                var similaresJson = _chatUIHelper.GetLastRubricasSimilaresJson();
                if (string.IsNullOrWhiteSpace(similaresJson))
                {
                    return;
                }

                var content = ChatUIHelperRubricas.BuildAssistantContentForListarRubricas(ChatStyleRubricas.RenderRubricasList(similaresJson));
                _chatUIHelper.InjectMessage(webBrowser1, "assistant", content, false, false);
            }
            catch (Exception ex)
            {
                ChatUIHelper.RecordSuppressedUiException(ex);
            }
        }
    }
}

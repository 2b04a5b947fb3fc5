/* Desenho do chat: bolhas, indicador de digitação, boas-vindas, avaliação, cópia e transferência (ES5). */
(function () {
    var cfg = window.CHAT_CONFIG || { textos: {} };
    var textos = cfg.textos || {};

    function el(id) {
        return document.getElementById(id);
    }

    function area() {
        return el('messagesArea');
    }

    function rolarParaFim() {
        var a = area();
        if (a) {
            a.scrollTop = a.scrollHeight;
        }
    }

    function remover(node) {
        if (node && node.parentNode) {
            node.parentNode.removeChild(node);
        }
    }

    function removerTodos(seletor) {
        var lista = document.querySelectorAll(seletor);
        for (var i = 0; i < lista.length; i++) {
            remover(lista[i]);
        }
    }

    function textoDe(node) {
        return node ? (node.innerText || node.textContent || '') : '';
    }

    function externo(nome, a, b) {
        try {
            if (window.external && typeof window.external[nome] !== 'undefined') {
                if (typeof b === 'undefined') {
                    window.external[nome](a);
                } else {
                    window.external[nome](a, b);
                }
            }
        } catch (e) {
        }
    }

    function campo(id, valor) {
        var c = el(id);
        if (c) {
            c.value = valor;
        }
    }

    /* Bolha nova no fim da conversa; o indicador de digitação fica sempre por último. */
    function novaBolha(role, html, id) {
        var a = area();
        if (!a) {
            return null;
        }
        remover(el('welcomeMessage'));
        var bolha = document.createElement('div');
        bolha.className = 'chat-message ' + role;
        if (id) {
            bolha.id = id;
        }
        var conteudo = document.createElement('div');
        conteudo.className = 'message-content';
        conteudo.innerHTML = html || '';
        bolha.appendChild(conteudo);
        var indicador = a.querySelector('.typing-indicator');
        if (indicador) {
            a.insertBefore(bolha, indicador);
        } else {
            a.appendChild(bolha);
        }
        rolarParaFim();
        return bolha;
    }

    function botao(classe, texto, acao) {
        var b = document.createElement('button');
        b.type = 'button';
        b.className = 'feedback-button ' + classe;
        b.innerText = texto;
        b.onclick = function () {
            acao(b);
            return false;
        };
        return b;
    }

    /* Linha de avaliação: útil, não útil, copiar, usar e PDF. */
    function adicionarFeedback(bolha, rodape) {
        if (!bolha || bolha.querySelector('.message-feedback')) {
            return;
        }
        if (rodape) {
            var custo = document.createElement('div');
            custo.className = 'message-cost';
            custo.innerText = rodape;
            bolha.appendChild(custo);
        }
        var conteudo = bolha.querySelector('.message-content');
        var linha = document.createElement('div');
        linha.className = 'message-feedback';
        var avaliar = function (tipo) {
            var apiId = bolha.getAttribute('data-api-message-id');
            if (apiId) {
                externo('SendFeedback', apiId, tipo);
            }
        };
        linha.appendChild(botao('feedback-like', textos.curtir || 'Útil', function () { avaliar('like'); }));
        linha.appendChild(botao('feedback-dislike', textos.naoCurtir || 'Não útil', function () { avaliar('dislike'); }));
        linha.appendChild(botao('feedback-copy', textos.copiar || 'Copiar', function (b) {
            externo('CopyMessage', textoDe(conteudo));
            b.innerText = textos.copiado || 'Copiado';
        }));
        linha.appendChild(botao('feedback-usar', textos.usar || 'Usar', function () {
            campo('hiddenTransferirDados', textoDe(conteudo));
        }));
        // Só a última resposta tem o PDF: é ela que saveDiagnosticoPdf salva.
        var pdfs = document.querySelectorAll('.feedback-pdf');
        for (var i = 0; i < pdfs.length; i++) {
            pdfs[i].parentNode.removeChild(pdfs[i]);
        }
        linha.appendChild(botao('feedback-pdf', textos.pdf || 'PDF', function () {
            campo('hiddenAction', 'saveDiagnosticoPdf');
        }));
        bolha.appendChild(linha);
    }

    window.addChatMessage = function (role, html, id, comFeedback) {
        var bolha = novaBolha(role, html, id);
        if (comFeedback) {
            adicionarFeedback(bolha, null);
        }
        rolarParaFim();
    };

    /* Cria ou atualiza a bolha com esse id; a chamada final acrescenta a linha de avaliação. */
    window.updateStreamingMessage = function (id, html, final, rodape) {
        var bolha = id ? el(id) : null;
        if (!bolha) {
            bolha = novaBolha('assistant', html, id);
        } else {
            bolha.querySelector('.message-content').innerHTML = html || '';
        }
        if (final) {
            adicionarFeedback(bolha, rodape);
        }
        rolarParaFim();
    };

    window.showTypingIndicator = function (texto) {
        var a = area();
        if (!a) {
            return;
        }
        removerTodos('.typing-indicator');
        var ind = document.createElement('div');
        ind.className = 'typing-indicator';
        ind.innerHTML = '<div class="typing-steps"></div><span class="typing-dots"><span></span><span></span><span></span></span><span class="typing-text"></span>';
        ind.querySelector('.typing-text').innerText = texto || textos.pensando || 'Pensando';
        a.appendChild(ind);
        rolarParaFim();
    };

    /* Um passo novo passa a ser o texto atual; o anterior fica listado como concluído. */
    window.setTypingIndicatorText = function (texto) {
        var ind = document.querySelector('.typing-indicator');
        if (!ind || !texto) {
            return;
        }
        var atual = ind.querySelector('.typing-text');
        var anterior = textoDe(atual);
        if (anterior === texto) {
            return;
        }
        if (anterior) {
            var passo = document.createElement('div');
            passo.className = 'typing-step';
            passo.innerText = anterior;
            ind.querySelector('.typing-steps').appendChild(passo);
        }
        atual.innerText = texto;
        rolarParaFim();
    };

    window.hideTypingIndicator = function () {
        removerTodos('.typing-indicator');
    };

    window.hideUploadStatus = function () {
        removerTodos('.upload-status');
    };

    window.showErrorMessage = function (texto) {
        var bolha = novaBolha('error-message', '', null);
        if (bolha) {
            bolha.querySelector('.message-content').innerText = texto || '';
        }
    };

    /* Boas-vindas com os dados do body: data-welcome-user e data-welcome-line2. */
    window.showWelcome = function () {
        var a = area();
        if (!a || el('welcomeMessage')) {
            return;
        }
        var usuario = document.body.getAttribute('data-welcome-user') || cfg.usuarioPadrao || '';
        var linha2 = document.body.getAttribute('data-welcome-line2') || '';
        var w = document.createElement('div');
        w.id = 'welcomeMessage';
        w.className = 'welcome-message';
        w.innerHTML = '<h2 class="welcome-title"></h2><p class="welcome-line2"></p>';
        w.querySelector('.welcome-title').innerText = (cfg.saudacao || 'Olá') + ', ' + usuario + '!';
        w.querySelector('.welcome-line2').innerText = linha2;
        a.insertBefore(w, a.firstChild);
    };

    window.setMessageApiId = function (domId, apiId) {
        var bolha = el(domId);
        if (!bolha) {
            return false;
        }
        bolha.setAttribute('data-api-message-id', apiId);
        return true;
    };

    /* Marca a escolha (like ou dislike) nas bolhas dessa mensagem da API. */
    window.updateFeedbackState = function (apiId, tipo) {
        var bolhas = document.querySelectorAll('.chat-message.assistant');
        for (var i = 0; i < bolhas.length; i++) {
            if (bolhas[i].getAttribute('data-api-message-id') !== apiId) {
                continue;
            }
            var like = bolhas[i].querySelector('.feedback-like');
            var dislike = bolhas[i].querySelector('.feedback-dislike');
            if (like) {
                like.className = 'feedback-button feedback-like' + (tipo === 'like' ? ' selected' : '');
            }
            if (dislike) {
                dislike.className = 'feedback-button feedback-dislike' + (tipo === 'dislike' ? ' selected' : '');
            }
        }
    };

    /* O selo de conexão pede ao controle uma nova tentativa quando está desconectado. */
    window.retryConnection = function () {
        var p = el('connectionStatus');
        if (p && p.className.indexOf('disconnected') >= 0) {
            campo('hiddenAction', 'retryConnection');
        }
    };

    window.populateDefaultTexts = function () {
        var s = el('triaSubtitle');
        if (s) {
            var temTexto = textoDe(s).replace(/^\s+|\s+$/g, '') !== '';
            s.className = temTexto ? 'tria-subtitle has-content' : 'tria-subtitle';
            s.style.display = temTexto ? 'block' : 'none';
        }
    };
})();

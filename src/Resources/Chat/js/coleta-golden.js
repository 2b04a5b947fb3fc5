/* Coleta do golden: selo no topo e botão "golden" em cada linha de avaliação
   (.message-feedback). O clique pede ao controle SalvarNoGolden(id da resposta);
   sem window.external, navega para dominio-coleta:?id=... (plano B do controle). ES5. */
(function () {
    var ESQUEMA = 'dominio-coleta';

    function idDaResposta(elemento) {
        var no = elemento;
        while (no && no.getAttribute) {
            var id = no.getAttribute('data-api-message-id');
            if (id) {
                return id;
            }
            no = no.parentNode;
        }
        return '';
    }

    function salvar(id) {
        try {
            window.external.SalvarNoGolden(id);
        } catch (e) {
            window.location.href = ESQUEMA + ':?id=' + encodeURIComponent(id);
        }
    }

    function criarSelo() {
        if (document.getElementById('coletaGoldenSelo')) {
            return;
        }
        var selo = document.createElement('div');
        selo.id = 'coletaGoldenSelo';
        selo.title = 'Coleta do golden ligada: use o botão "golden" abaixo de uma resposta para salvar a conversa.';
        selo.appendChild(document.createTextNode('Coleta golden'));
        selo.style.cssText = 'position:fixed;top:6px;right:8px;z-index:1000;padding:2px 8px;border-radius:10px;' +
            'background:#d64000;color:#fff;font-size:11px;font-weight:bold;';
        document.body.appendChild(selo);
    }

    function criarBotoes() {
        var linhas = document.querySelectorAll('.message-feedback');
        for (var i = 0; i < linhas.length; i++) {
            if (linhas[i].querySelector('.feedback-golden')) {
                continue;
            }
            var botao = document.createElement('button');
            botao.type = 'button';
            botao.className = 'feedback-golden';
            botao.title = 'Salvar no golden';
            botao.appendChild(document.createTextNode('golden'));
            botao.style.cssText = 'color:#d64000;border:1px solid #d64000;border-radius:4px;background:transparent;' +
                'font-size:11px;cursor:pointer;margin-left:4px;';
            botao.onclick = function (ev) {
                ev = ev || window.event;
                if (ev) {
                    if (ev.preventDefault) { ev.preventDefault(); } else { ev.returnValue = false; }
                    if (ev.stopPropagation) { ev.stopPropagation(); } else { ev.cancelBubble = true; }
                }
                salvar(idDaResposta(this));
                return false;
            };
            linhas[i].appendChild(botao);
        }
    }

    /* Pode ser chamada de novo a cada carga da página; as respostas que chegam depois
       ganham o botão pela verificação periódica. */
    window.ativarColetaGolden = function () {
        criarSelo();
        criarBotoes();
        if (!window.__coletaGoldenTimer) {
            window.__coletaGoldenTimer = window.setInterval(criarBotoes, 1000);
        }
    };
})();

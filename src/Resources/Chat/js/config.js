/* Textos e ajustes da página do chat (ES5). */
var CHAT_CONFIG = {
    saudacao: 'Olá',
    usuarioPadrao: 'Usuário',
    textos: {
        curtir: 'Útil',
        naoCurtir: 'Não útil',
        copiar: 'Copiar',
        usar: 'Usar',
        pdf: 'PDF',
        copiado: 'Copiado',
        pensando: 'Pensando',
        conectado: 'Conectado',
        conectando: 'Conectando',
        desconectado: 'Desconectado'
    }
};

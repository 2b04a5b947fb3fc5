/*
 * Dialog that previews a collected conversation and its files, then takes a rating, an expected
 * answer, a note and a destination folder. It hands these to an async callback supplied by the
 * caller. The callback does the saving and returns the folder path that is shown afterwards; the
 * form writes no files itself. _salvando blocks closing and re-entry while the callback runs, and
 * _jaSalvou turns later Save attempts into no-ops once a save has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviLor.Core.Coleta;

namespace BelviLor.UI
{
    /// <summary>
    /// Tela de "Salvar no golden": marca a avaliação da resposta e salva a CONVERSA INTEIRA
    /// (todas as perguntas e os arquivos) numa subpasta da pasta de coleta.
    /// </summary>
    internal sealed class ColetaGoldenForm : Form
    {
        /// <summary>
        /// Accent color used for the Save button.
        /// </summary>
        private static readonly Color Laranja = Color.FromArgb(214, 64, 0);

        /// <summary>
        /// Save callback. Its returned string is shown as the destination folder, and any exception
        /// it throws is shown in _erro while the form stays open.
        /// </summary>
        private readonly Func<ColetaGoldenDados, Task<string>> _aoSalvar;

        private readonly RadioButton _boa = new RadioButton { Text = "Boa", AutoSize = true };
        private readonly RadioButton _ruim = new RadioButton { Text = "Ruim", AutoSize = true };
        /// <summary>
        /// Checked by default, so an untouched form records an empty rating.
        /// </summary>
        private readonly RadioButton _semAvaliacao = new RadioButton { Text = "Sem avaliação", AutoSize = true, Checked = true };
        private readonly TextBox _esperada = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 44, Dock = DockStyle.Top };
        private readonly TextBox _observacao = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 44, Dock = DockStyle.Top };
        private readonly Label _erro = new Label { AutoSize = true, ForeColor = Color.FromArgb(176, 0, 32), MaximumSize = new Size(600, 0) };
        /// <summary>
        /// Hidden until a save succeeds, then shows the folder returned by the callback.
        /// </summary>
        private readonly TextBox _salvoEm = new TextBox { ReadOnly = true, Multiline = true, Height = 44, Dock = DockStyle.Top, Visible = false };
        private readonly TextBox _pasta = new TextBox { ReadOnly = true, Width = 520, TabStop = false };
        private readonly Button _escolher = new Button { Text = "Escolher...", AutoSize = true };
        /// <summary>
        /// DialogResult.None keeps a click on Save from closing the dialog, because saving is async
        /// and may fail.
        /// </summary>
        private readonly Button _salvar = new Button { Text = "Salvar", AutoSize = true, DialogResult = DialogResult.None };
        private readonly Button _descartar = new Button { Text = "Descartar", AutoSize = true, DialogResult = DialogResult.Cancel };

        /// <summary>
        /// True only while the callback is being awaited; OnFormClosing and SalvarAsync both check
        /// it.
        /// </summary>
        private bool _salvando;
        /// <summary>
        /// Set once the callback returns without throwing, and never reset.
        /// </summary>
        private bool _jaSalvou;

        /// <summary>
        /// marcado is the zero-based index of the rated turn. turnos and arquivos must be non-null
        /// because their Count is read directly. avisos and omitidos may be null, and a null
        /// pastaInicial becomes empty.
        /// </summary>
        public ColetaGoldenForm(IList<TurnoColetado> turnos,
                                int marcado,
                                IList<string> arquivos,
                                IList<string> omitidos,
                                IList<string> avisos,
                                string pastaInicial,
                                Func<ColetaGoldenDados, Task<string>> aoSalvar)
        {
            _aoSalvar = aoSalvar ?? throw new ArgumentNullException(nameof(aoSalvar));

            Text = "Salvar no golden";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(660, 600);
            CancelButton = _descartar;

            var painel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(12),
            };
            Controls.Add(painel);

            painel.Controls.Add(Titulo("Salvar no golden"));
            // Pluralizes the counts, e.g. 1 turn and 3 files give "1 pergunta e 3 arquivos.".
            painel.Controls.Add(Texto(
                "A conversa inteira vai para a pasta de coleta: " + turnos.Count + (turnos.Count == 1 ? " pergunta" : " perguntas") +
                " e " + arquivos.Count + (arquivos.Count == 1 ? " arquivo." : " arquivos."), Color.FromArgb(107, 101, 96)));

            painel.Controls.Add(Rotulo("Pasta de destino"));
            _pasta.Text = pastaInicial ?? string.Empty;
            var linhaDestino = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            linhaDestino.Controls.Add(_pasta);
            linhaDestino.Controls.Add(_escolher);
            painel.Controls.Add(linhaDestino);
            painel.Controls.Add(Texto("Cada conversa vira uma subpasta dela. A escolha vale também para as próximas coletas.",
                Color.FromArgb(107, 101, 96)));

            foreach (var aviso in avisos ?? new string[0])
            {
                painel.Controls.Add(Texto(aviso, Color.FromArgb(154, 91, 0)));
            }

            painel.Controls.Add(Rotulo("Conversa que será salva"));
            painel.Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Width = 630,
                Height = 190,
                Text = MontarTextoDaConversa(turnos, marcado),
            });
            painel.Controls.Add(Texto("CPF e e-mail são mascarados no texto, como acima.", Color.FromArgb(107, 101, 96)));

            painel.Controls.Add(Rotulo("Arquivos levados"));
            if (arquivos.Count == 0)
            {
                painel.Controls.Add(Texto("Nenhum arquivo enviado nesta conversa.", Color.FromArgb(107, 101, 96)));
            }
            else
            {
                painel.Controls.Add(Texto(string.Join("\r\n", arquivos), SystemColors.ControlText));
                painel.Controls.Add(Texto("Os arquivos vão sem alteração e podem conter dados pessoais. Use empresa de teste ou dados anonimizados.",
                    Color.FromArgb(154, 91, 0)));
            }

            if (omitidos != null && omitidos.Count > 0)
            {
                // Files listed here are only reported in red; the form passes nothing about them
                // to the callback.
                painel.Controls.Add(Texto("Não couberam e NÃO serão salvos: " + string.Join(", ", omitidos) + ".", Color.FromArgb(176, 0, 32)));
            }

            painel.Controls.Add(Rotulo("Como foi a resposta marcada?"));
            var linhaAvaliacao = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            linhaAvaliacao.Controls.AddRange(new Control[] { _boa, _ruim, _semAvaliacao });
            painel.Controls.Add(linhaAvaliacao);

            painel.Controls.Add(Rotulo("Resposta esperada (opcional)"));
            _esperada.Width = 630;
            // Dock is cleared so the 630-pixel width set above is what the flow panel lays out.
            _esperada.Dock = DockStyle.None;
            painel.Controls.Add(_esperada);

            painel.Controls.Add(Rotulo("Observação (opcional)"));
            _observacao.Width = 630;
            _observacao.Dock = DockStyle.None;
            painel.Controls.Add(_observacao);

            _salvoEm.Width = 630;
            _salvoEm.Dock = DockStyle.None;
            painel.Controls.Add(_salvoEm);

            painel.Controls.Add(_erro);

            // RightToLeft flow means the first control added, Descartar, sits rightmost, with
            // Salvar to its left.
            var rodape = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 40,
                Padding = new Padding(8),
            };
            _salvar.BackColor = Laranja;
            _salvar.ForeColor = Color.White;
            _salvar.FlatStyle = FlatStyle.Flat;
            rodape.Controls.Add(_descartar);
            rodape.Controls.Add(_salvar);
            Controls.Add(rodape);
            // Enter triggers Save and Escape triggers Discard through CancelButton.
            AcceptButton = _salvar;

            // ConfigureAwait(true) keeps the continuation on the UI thread, so SalvarAsync can
            // update controls after the callback.
            _salvar.Click += async (s, e) => await SalvarAsync().ConfigureAwait(true);
            _escolher.Click += (s, e) => EscolherPasta();
        }

        private void EscolherPasta()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Escolha a pasta onde as conversas coletadas serão salvas (cada conversa vira uma subpasta).";
                dialog.ShowNewFolderButton = true;
                // Preselects the current folder only if it still exists on disk.
                if (_pasta.Text.Length > 0 && Directory.Exists(_pasta.Text))
                {
                    dialog.SelectedPath = _pasta.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _pasta.Text = dialog.SelectedPath;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels every close while a save is in flight, including Escape and the title-bar
            // button.
            if (_salvando)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        private async Task SalvarAsync()
        {
            // Ignores a second click or Enter while saving, and any save after a successful one.
            if (_salvando || _jaSalvou)
            {
                return;
            }

            _salvando = true;
            _erro.Text = string.Empty;
            // All three buttons are disabled; Descartar is re-enabled in finally whether the save
            // succeeds or fails.
            _salvar.Enabled = false;
            _descartar.Enabled = false;
            _escolher.Enabled = false;
            _salvar.Text = "Salvando...";

            try
            {
                // Avaliacao is "boa", "ruim" or empty. PastaRaiz is trimmed but not validated
                // here, so an empty folder reaches the callback as is.
                var dados = new ColetaGoldenDados
                {
                    Avaliacao = _boa.Checked ? "boa"
                        : _ruim.Checked ? "ruim"
                        : string.Empty,
                    RespostaEsperada = _esperada.Text,
                    Observacao = _observacao.Text,
                    PastaRaiz = _pasta.Text.Trim(),
                };

                var pasta = await _aoSalvar(dados).ConfigureAwait(true);
                // After success Save is hidden and Discard becomes "Fechar"; Salvar and Escolher
                // stay disabled.
                _jaSalvou = true;
                _salvoEm.Text = "Salvo em " + pasta + ". Se você salvar de novo nesta conversa, essa mesma pasta é atualizada.";
                _salvoEm.Visible = true;
                _salvar.Visible = false;
                _descartar.Text = "Fechar";
            }
            catch (Exception ex)
            {
                // On failure only the message is shown. The inputs are kept, so the user can pick
                // another folder and retry.
                _erro.Text = "Não foi possível salvar: " + ex.Message;
                _salvar.Text = "Salvar";
                _salvar.Enabled = true;
                _escolher.Enabled = true;
            }
            finally
            {
                // Cleared in every case, so the form can close again after a failure.
                _salvando = false;
                _descartar.Enabled = true;
            }
        }

        /// <summary>Texto da conversa numa caixinha, com CPF e e-mail mascarados. Fica visível para conferência.</summary>
        internal static string MontarTextoDaConversa(IList<TurnoColetado> turnos, int marcado)
        {
            // Builds the read-only preview text: one numbered block per turn, with the answer
            // indented beneath its question.
            var sb = new StringBuilder();
            for (var i = 0; i < turnos.Count; i++)
            {
                var turno = turnos[i];
                // Turns are numbered from 1 while marcado is compared with the zero-based index,
                // so marcado 0 flags turn 1 and an out-of-range marcado flags none.
                // TextoParaResumo gets limit 300 for the question and 400 for the answer.
                sb.Append(i + 1).Append(". ")
                  .Append(ColetaGoldenCaso.TextoParaResumo(turno.Pergunta, 300));
                if (i == marcado)
                {
                    sb.Append("   <<< resposta marcada");
                }

                // Each answer line is indented four spaces by replacing "\n" with "\r\n" plus the
                // indent. The final TrimEnd drops the blank lines left after the last turn.
                sb.Append("\r\n    ").Append(ColetaGoldenCaso.TextoParaResumo(turno.Resposta, 400).Replace("\n", "\r\n    "));
                sb.Append("\r\n\r\n");
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Bold 12-point heading in dark blue.
        /// </summary>
        private static Label Titulo(string texto)
        {
            return new Label
            {
                Text = texto,
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(26, 43, 74),
            };
        }

        /// <summary>
        /// Bold section label; the larger top margin separates it from the section above.
        /// </summary>
        private static Label Rotulo(string texto)
        {
            return new Label
            {
                Text = texto,
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(3, 10, 3, 2),
            };
        }

        /// <summary>
        /// MaximumSize with width 630 and height 0 makes the AutoSize label wrap long text at 630
        /// pixels while it grows in height.
        /// </summary>
        private static Label Texto(string texto, Color cor)
        {
            return new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = cor,
                MaximumSize = new Size(630, 0),
            };
        }
    }
}

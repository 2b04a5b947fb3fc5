/*
 * Covers the control's lifetime: the layout of a browser and a hidden analytics panel sharing the
 * same area, COM registration, cleanup on dispose, and a resolver for two runtime dependencies.
 * The resolver is registered once per process from the static constructor. It looks for the
 * assembly next to the control, the host and the app base, then in a packages folder found by
 * walking up from those directories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using BelviLor.Core.Models;
using BelviLor.Core.Utils;
using BelviLor.UI;
using BelviLor.Providers;

namespace BelviLor
{
    public partial class AIController
    {
        /// <summary>
        /// CleanupResources runs only for explicit disposal, before the components and the base
        /// control are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanupResources();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both children fill the control. The panel starts hidden, and LoadChatPage or
        /// LoadAnalyticsPbHost decide which one is shown.
        /// </summary>
        private void InitializeComponent()
        {
            webBrowser1 = new System.Windows.Forms.WebBrowser();
            analyticsHostPanel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            webBrowser1.Location = new System.Drawing.Point(0, 0);
            webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            webBrowser1.Name = "webBrowser1";
            webBrowser1.Size = new System.Drawing.Size(458, 683);
            webBrowser1.TabIndex = 1;
            // 
            // analyticsHostPanel
            // 
            analyticsHostPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            analyticsHostPanel.Location = new System.Drawing.Point(0, 0);
            analyticsHostPanel.Name = "analyticsHostPanel";
            analyticsHostPanel.Size = new System.Drawing.Size(458, 683);
            analyticsHostPanel.TabIndex = 2;
            analyticsHostPanel.Visible = false;
            // 
            // UserControl1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(analyticsHostPanel);
            this.Controls.Add(webBrowser1);
            this.MinimumSize = new System.Drawing.Size(320, 400);
            this.Name = "UserControl1";
            this.Size = new System.Drawing.Size(458, 683);
            this.ResumeLayout(false);
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            base.WndProc(ref m);
        }

        public override void Refresh()
        {
            base.Refresh();
        }



        /// <summary>
        /// Called during COM registration and unregistration with the control type; ComRegistration
        /// does the work.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Always)]
        [System.Runtime.InteropServices.ComRegisterFunctionAttribute()]
        private static void Register(Type t)
        {
            ComRegistration.RegisterControl(t);
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Always)]
        [System.Runtime.InteropServices.ComUnregisterFunctionAttribute()]
        private static void Unregister(Type t)
        {
            ComRegistration.UnregisterControl(t);
        }

        /// <summary>
        /// Runs before the type is first used, so the resolver is attached before later dependency
        /// loads need it.
        /// </summary>
        static AIController()
        {
            EnsureAssemblyResolveRegistered();
        }

        private static readonly object AssemblyResolveLock = new object();
        private static bool _assemblyResolveRegistered;

        /// <summary>
        /// Only these simple names are resolved; any other failed load gets null and falls back to
        /// the default behavior.
        /// </summary>
        private static readonly HashSet<string> RuntimeDependencyNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Newtonsoft.Json",
                "NReco.PdfGenerator",
            };

        /// <summary>
        /// Target folders tried inside a package's lib folder, in this order.
        /// </summary>
        private static readonly string[] DependencyFrameworkPriority =
        {
            "net472",
            "net48",
            "net471",
            "net462",
            "net461",
            "netstandard2.0",
        };

        /// <summary>
        /// The lock and the flag keep the handler from being attached twice.
        /// </summary>
        private static void EnsureAssemblyResolveRegistered()
        {
            lock (AssemblyResolveLock)
            {
                if (_assemblyResolveRegistered)
                {
                    return;
                }

                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyFromControlDirectory;
                _assemblyResolveRegistered = true;
            }
        }

        /// <summary>
        /// Example: a request for "Newtonsoft.Json, Version=..., Culture=neutral" is reduced to the
        /// simple name, checked against the list, and loaded from the first path found.
        /// </summary>
        private static Assembly ResolveAssemblyFromControlDirectory(object sender, ResolveEventArgs args)
        {
            try
            {
                if (args == null || string.IsNullOrWhiteSpace(args.Name))
                {
                    return null;
                }

                var requested = new AssemblyName(args.Name);
                var simpleName = requested.Name;
                if (string.IsNullOrWhiteSpace(simpleName) || !RuntimeDependencyNames.Contains(simpleName))
                {
                    return null;
                }

                if (!TryResolveDependencyPath(simpleName, out var resolvedPath))
                {
                    return null;
                }

                return Assembly.LoadFrom(resolvedPath);
            }
            catch (Exception ex)
            {
                // Nunca deixar exception escapar no resolve de assembly.
                ChatUIHelper.RecordSuppressedUiException(ex);
                return null;
            }
        }

        private static bool TryResolveDependencyPath(string simpleName, out string resolvedPath)
        {
            resolvedPath = null;
            if (string.IsNullOrWhiteSpace(simpleName))
            {
                return false;
            }

            // Ignores case, so a folder reached two ways is probed once; HashSet does not promise
            // insertion order when enumerated.
            var probeDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var controlDir = Path.GetDirectoryName(typeof(AIController).Assembly.Location);
                if (!string.IsNullOrWhiteSpace(controlDir))
                {
                    probeDirectories.Add(controlDir);
                }
            }
            catch
            {
            }

            try
            {
                var codeBase = typeof(AIController).Assembly.CodeBase;
                if (!string.IsNullOrWhiteSpace(codeBase))
                {
                    var codeBaseDir = Path.GetDirectoryName(new Uri(codeBase).LocalPath);
                    if (!string.IsNullOrWhiteSpace(codeBaseDir))
                    {
                        probeDirectories.Add(codeBaseDir);
                    }
                }
            }
            catch
            {
            }

            try
            {
                var appBase = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(appBase))
                {
                    probeDirectories.Add(appBase);
                }
            }
            catch
            {
            }

            try
            {
                var hostExePath = Process.GetCurrentProcess().MainModule?.FileName;
                var hostDir = Path.GetDirectoryName(hostExePath);
                if (!string.IsNullOrWhiteSpace(hostDir))
                {
                    probeDirectories.Add(hostDir);
                }
            }
            catch
            {
            }

            // First pass: a plain DLL named after the assembly in any probe folder wins.
            foreach (var directory in probeDirectories)
            {
                var directPath = Path.Combine(directory, simpleName + ".dll");
                if (File.Exists(directPath))
                {
                    resolvedPath = directPath;
                    return true;
                }
            }

            // Second pass: a packages folder above each probe folder, subfolders whose names start
            // with the name and a dot, then lib/<framework> in priority order, then any lib
            // subfolder.
            foreach (var directory in probeDirectories)
            {
                var packagesDir = FindPackagesDirectory(directory, 6);
                if (string.IsNullOrWhiteSpace(packagesDir) || !Directory.Exists(packagesDir))
                {
                    continue;
                }

                var packagePrefix = simpleName + ".";
                string[] matchingPackageDirs;
                try
                {
                    matchingPackageDirs = Directory.GetDirectories(packagesDir, packagePrefix + "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var packageDir in matchingPackageDirs)
                {
                    foreach (var framework in DependencyFrameworkPriority)
                    {
                        var candidate = Path.Combine(packageDir, "lib", framework, simpleName + ".dll");
                        if (File.Exists(candidate))
                        {
                            resolvedPath = candidate;
                            return true;
                        }
                    }

                    var fallbackLibDir = Path.Combine(packageDir, "lib");
                    if (!Directory.Exists(fallbackLibDir))
                    {
                        continue;
                    }

                    string[] libSubDirs;
                    try
                    {
                        libSubDirs = Directory.GetDirectories(fallbackLibDir);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var libSubDir in libSubDirs)
                    {
                        var candidate = Path.Combine(libSubDir, simpleName + ".dll");
                        if (File.Exists(candidate))
                        {
                            resolvedPath = candidate;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the start folder and up to maxLevels parents for a packages subfolder. With 6
        /// that is the start plus six ancestors, seven checks, stopping early at the root.
        /// </summary>
        private static string FindPackagesDirectory(string startDirectory, int maxLevels)
        {
            if (string.IsNullOrWhiteSpace(startDirectory))
            {
                return null;
            }

            var current = startDirectory;
            for (var level = 0; level <= maxLevels && !string.IsNullOrWhiteSpace(current); level++)
            {
                var candidate = Path.Combine(current, "packages");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }

                current = Directory.GetParent(current)?.FullName;
            }

            return null;
        }

        /// <summary>
        /// Redeclared with new; reads and writes go straight to the base property.
        /// </summary>
        public new bool Visible
        {
            get { return base.Visible; }
            set { base.Visible = value; }
        }

        public new bool Enabled
        {
            get { return base.Enabled; }
            set { base.Enabled = value; }
        }

        /// <summary>
        /// Clears the collected session data before the session id is nulled, because
        /// LimparColetaDaSessao reads the id. The handlers on the browser, the socket provider and
        /// the analytics host are then detached, and the providers released.
        /// </summary>
        private void CleanupResources()
        {
            _isSendingMessage = false;
            LimparColetaDaSessao();
            _currentSessionId = null;
            _sessionFileUrls?.Clear();
            CancelAutoAttachMultiFileFlow();
            _streamingState.Clear();

            if (_resizeTimer != null)
            {
                _resizeTimer.Stop();
                _resizeTimer.Dispose();
                _resizeTimer = null;
            }

            if (webBrowser1 != null)
            {
                webBrowser1.DocumentCompleted -= WebBrowser1_DocumentCompleted;
                webBrowser1.Navigating -= WebBrowser1_ColetaNavigating;
            }

            if (_webSocketProvider != null)
            {
                _webSocketProvider.AgentResponseReceived -= HandleWebSocketAgentResponse;
                _webSocketProvider.ConnectionStateChanged -= OnWebSocketConnectionStateChanged;
                _webSocketProvider.ErrorOccurred -= OnWebSocketError;
                _webSocketProvider.Dispose();
                _webSocketProvider = null;
            }

            _chatProvider = null;

            if (_analyticsPbHost != null)
            {
                _analyticsPbHost.EscapePressed -= AnalyticsPbHost_EscapePressed;
                _analyticsPbHost.PublicacaoSolicitada -= AnalyticsPbHost_PublicacaoSolicitada;
                _analyticsPbHost.MaximizarSolicitado -= AnalyticsPbHost_MaximizarSolicitado;
                try
                {
                    _analyticsPbHost.Dispose();
                }
                catch
                {
                }
                _analyticsPbHost = null;
            }
        }

        /// <summary>
        /// Read-only access to the analytics host from within the assembly.
        /// </summary>
        internal AnalyticsPbHost AnalyticsPbHost
        {
            get { return _analyticsPbHost; }
        }
    }
}

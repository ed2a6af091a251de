/*
 * Runs a single WPF window inside Rhino. In it the user signs in, filters and picks a project,
 * picks a scenario or one of its solved buildings, and starts Rhino geometry generation for the
 * chosen model. Pages are rebuilt in code and swapped into one DockPanel by SetMainContent, which
 * keeps the footer and the log panel in place. QuanelinRuntimeState.Current carries the session,
 * lists, selections and loaded models from page to page. Long work is bracketed by
 * BeginUiOperation and EndUiOperation, which own one cancellation source and enable or disable the
 * registered buttons. Generation passes its options through the shared state and then runs a Rhino
 * command, while logger messages are copied into the log box on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using DalvaLia;
using DalvaLia.Models;
using DalvaLia.Services;
using DalvaLia.Services.Events;

namespace DalvaLia.UI
{
    /// <summary>
    /// At most one instance lives in _instance. Closing it only hides it unless
    /// ForceCloseQuanelinWindow asks for a real close, so the current page and filter choices
    /// survive between ShowQuanelinWindow calls.
    /// </summary>
    internal sealed class QuanelinMainWindow : Window
    {
        /// <summary>
        /// Shown as the version label on the right of the footer.
        /// </summary>
        private const string PluginVersion = "v1.0.0";
        private const string QuanelinWebsiteUrl = "https://www.vendor.example";
        private const string QuanelinKnowledgeBaseUrl = "https://help.vendor.example/interoperability/quanelin-to-rhino";

        /// <summary>
        /// The live window. ShowQuanelinWindow creates it on first use, and the Closed handler
        /// clears it when that same window really closes.
        /// </summary>
        private static QuanelinMainWindow _instance;
        /// <summary>
        /// Set when EnsureWpfApplication had to create the WPF Application object itself because
        /// the host process had none.
        /// </summary>
        private static bool _createdWpfApplication;
        /// <summary>
        /// True only while ForceCloseQuanelinWindow runs, so the Closing handler lets the close go
        /// through instead of turning it into Hide.
        /// </summary>
        private static bool _forceClose;

        private readonly DockPanel _root;
        private readonly Grid _logPanel;
        private readonly TextBox _logBox;
        private readonly Button _logsButton;
        /// <summary>
        /// Buttons that SetUiBusy disables while an operation runs. Every Show*View method clears
        /// it before building its buttons, and the button factory methods refill it, so the list
        /// tracks the page on screen.
        /// </summary>
        private readonly List<Button> _operationButtons = new List<Button>();
        /// <summary>
        /// Records a scenario-loaded event once Rhino has accepted a generation command; it is not
        /// reached when generation fails or is cancelled before that point.
        /// </summary>
        private readonly ScenarioEventService _scenarioEventService = new ScenarioEventService();
        private TextBlock _operationStatusText;
        private ProgressBar _operationProgressBar;
        private Button _cancelOperationButton;
        /// <summary>
        /// Non-null exactly while a BeginUiOperation/EndUiOperation bracket is open. Several
        /// handlers test it to refuse navigation or a second operation.
        /// </summary>
        private System.Threading.CancellationTokenSource _activeOperationCts;
        /// <summary>
        /// Whether the footer Cancel button may signal _activeOperationCts. BeginUiOperation sets
        /// it for each operation and EndUiOperation resets it.
        /// </summary>
        private bool _activeOperationCancellable;
        private TextBox _urlBox;
        private TextBox _usernameBox;
        private PasswordBox _passwordBox;
        private CheckBox _rememberMeBox;
        private ListView _projectList;
        private TextBlock _projectCountTextBlock;
        private Button _ownedByMeFilterButton;
        private Button _privateFilterButton;
        private Button _allFilterButton;
        private Button _sharedWithMeFilterButton;
        private ComboBox _projectTypologyComboBox;
        private ToggleButton _projectStatusFilterButton;
        private Popup _projectStatusPopup;
        /// <summary>
        /// Source for the newest project-filter fetch, kept apart from _activeOperationCts because
        /// filter refreshes do not go through BeginUiOperation. A newer refresh cancels it, and
        /// OpenSelectedProjectAsync refuses to run while it is set.
        /// </summary>
        private System.Threading.CancellationTokenSource _projectFilterRefreshCts;
        /// <summary>
        /// Cached client shared by filter refreshes and the initial project fetch. Both login paths
        /// reset it to null so the next fetch builds a client from the new session.
        /// </summary>
        private Quanelin.Core.Services.QuanelinApiClient _projectApiClient;
        /// <summary>
        /// Bumped by each filter refresh. A response is applied only if its captured number still
        /// equals this field, so after three quick changes numbered 1, 2 and 3, only request 3
        /// updates the list.
        /// </summary>
        private int _projectFilterRequestVersion;
        /// <summary>
        /// Current portfolio scope. It starts at OwnedByMe and survives page changes, because the
        /// filter panel is rebuilt from these fields.
        /// </summary>
        private Quanelin.Core.Models.ProjectPortfolioScope _selectedProjectPortfolioScope = Quanelin.Core.Models.ProjectPortfolioScope.OwnedByMe;
        /// <summary>
        /// Must match one of the combo box items exactly, since the combo box selects it by value.
        /// BuildProjectQuery turns this sentinel into a null typology.
        /// </summary>
        private string _selectedProjectTypology = "All typologies";
        /// <summary>
        /// Status flags behind the status popup. Active, On Hold and Completed start included and
        /// Archived starts excluded, so the first status label reads "Active +2".
        /// </summary>
        private bool _includeProjectActive = true;
        private bool _includeProjectOnHold = true;
        private bool _includeProjectCompleted = true;
        private bool _includeProjectArchived;
        private ListView _scenarioList;
        private ListView _buildingList;
        private TextBlock _footerVersionText;
        /// <summary>
        /// RefreshStatus writes to this block only when it is non-null, and ShowLoginView sets it
        /// to null.
        /// </summary>
        private TextBlock _statusText;

        /// <summary>
        /// Builds only the persistent frame: the footer and the hidden log panel. The first page is
        /// added later by ShowInitialView on Loaded.
        /// </summary>
        private QuanelinMainWindow()
        {
            Title = "Quanelin.io";
            Width = 1080;
            Height = 720;
            MinWidth = 900;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ShowActivated = true;
            Background = Brushes.White;
            // Null when the icon resource cannot be found or decoded; the window then keeps the
            // default icon.
            Icon = TryLoadEmbeddedBitmap("quanelin.ico");

            _root = new DockPanel
            {
                LastChildFill = true,
                Background = Brushes.White
            };

            // The footer is added first and docked to the bottom, so it sits at the very bottom.
            // The log panel added next docks just above it, and SetMainContent keeps this order.
            Grid footer = CreateFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            _root.Children.Add(footer);

            // Hidden until ToggleLogs shows it. Its side margins match the page margins of
            // CreatePageCanvas and CreateContentPage, so the logs line up with the page content.
            _logPanel = new Grid
            {
                Height = 120,
                Margin = new Thickness(90, 0, 78, 8),
                Visibility = Visibility.Collapsed
            };

            // Row 0 holds the header at its natural height, and row 1 gives all remaining height
            // to the log text box.
            _logPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _logPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            DockPanel headerRow = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 4)
            };

            Button closeLogsButton = new Button
            {
                Content = "Close Logs",
                Width = 102,
                Height = 26,
                Padding = new Thickness(8, 0, 8, 0),
                ToolTip = "Hide logs and return to the normal page controls"
            };
            // Only collapses the panel. The text stays in _logBox and reappears on the next
            // ToggleLogs.
            closeLogsButton.Click += (sender, args) => _logPanel.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(closeLogsButton, Dock.Right);

            TextBlock logsTitle = new TextBlock
            {
                Text = "Logs",
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The right-docked button must be added before the title, because with LastChildFill
            // the last child takes the remaining space to its left.
            headerRow.Children.Add(closeLogsButton);
            headerRow.Children.Add(logsTitle);

            // Read-only, append-only text area that OnQuanelinMessageLogged fills.
            _logBox = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11
            };
            // Row 1 is the star row, so the text box grows with the panel's fixed 120-unit height.
            Grid.SetRow(_logBox, 1);

            _logPanel.Children.Add(headerRow);
            _logPanel.Children.Add(_logBox);
            DockPanel.SetDock(_logPanel, Dock.Bottom);
            _root.Children.Add(_logPanel);

            _logsButton = CreatePrimaryButton("Logs", 102, 38);
            _logsButton.Click += (sender, args) => ToggleLogs();

            Content = _root;

            // This is a static event. The window subscribes here and the Closed handler set up in
            // ShowQuanelinWindow unsubscribes; otherwise the logger would keep a closed window
            // alive and keep calling into it.
            QuanelinLogger.MessageLogged += OnQuanelinMessageLogged;
            // The first page is built when the window first loads, so the session check reflects
            // the state at first Show rather than at construction.
            Loaded += (sender, args) => ShowInitialView();
        }

        /// <summary>
        /// Entry point that shows the window. It creates the window on the first call, reuses the
        /// hidden instance afterwards, brings it to the front and refreshes the status. Any
        /// exception is logged and echoed to the Rhino command line instead of propagating.
        /// </summary>
        public static void ShowQuanelinWindow()
        {
            try
            {
                // Runs before any window is created, so WPF has an Application object even in a
                // host that never started one.
                EnsureWpfApplication();

                // A new window is built only when none exists; a hidden one is reused as is, along
                // with its page.
                if (_instance == null)
                {
                    QuanelinMainWindow window = new QuanelinMainWindow();
                    // Sets the Rhino main window as owner before Show, so this window stays above
                    // Rhino and minimizes with it.
                    SetRhinoWindowOwner(window);

                    // Turns a user close into Hide, which keeps the instance and its state.
                    // ForceCloseQuanelinWindow raises _forceClose to let a real close through.
                    window.Closing += (sender, args) =>
                    {
                        if (_forceClose)
                        {
                            return;
                        }

                        args.Cancel = true;
                        window.Hide();
                    };

                    // Runs only on a real close. It drops the static logger subscription and
                    // clears _instance, so the next ShowQuanelinWindow builds a fresh window.
                    window.Closed += (sender, args) =>
                    {
                        QuanelinLogger.MessageLogged -= window.OnQuanelinMessageLogged;
                        // Guards against a stale window's Closed handler clearing a newer
                        // instance.
                        if (ReferenceEquals(_instance, window))
                        {
                            _instance = null;
                        }
                    };

                    _instance = window;
                }

                // Show redisplays a hidden window. On the first show it also raises Loaded, which
                // builds the first page.
                if (!_instance.IsVisible)
                {
                    _instance.Show();
                }

                // Restores a minimized window before activating it.
                _instance.WindowState = WindowState.Normal;
                _instance.Activate();
                // Switching Topmost on and straight back off pulls the window in front of other
                // windows without leaving it permanently topmost.
                _instance.Topmost = true;
                _instance.Topmost = false;
                _instance.RefreshStatus();

                QuanelinLogger.Info("DalvaLia WPF window is open.");
            }
            catch (Exception ex)
            {
                // Logged and written to the Rhino command line rather than rethrown, so a UI
                // failure does not surface as an unhandled exception in the caller.
                QuanelinLogger.Error("Failed to open DalvaLia WPF window.", ex);
                Rhino.RhinoApp.WriteLine("QUANELIN UI error: " + ex.Message);
            }
        }

        /// <summary>
        /// Performs a real close: the flag makes the Closing handler skip its cancel, and Closed
        /// then clears _instance. It does nothing when no window exists.
        /// </summary>
        public static void ForceCloseQuanelinWindow()
        {
            if (_instance == null)
            {
                return;
            }

            _forceClose = true;
            try
            {
                _instance.Close();
            }
            finally
            {
                // Reset in finally, so a Close that throws cannot leave later user closes acting
                // as real closes.
                _forceClose = false;
            }
        }

        /// <summary>
        /// Creates a WPF Application when the process has none. OnExplicitShutdown keeps that
        /// Application alive when its last window closes, so closing this window does not shut it
        /// down.
        /// </summary>
        private static void EnsureWpfApplication()
        {
            if (Application.Current == null)
            {
                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _createdWpfApplication = true;
            }
        }

        /// <summary>
        /// Sets the native Rhino handle as the WPF window's owner through WindowInteropHelper. When
        /// the handle is zero, it logs a warning and leaves the window unowned instead of failing.
        /// </summary>
        private static void SetRhinoWindowOwner(Window window)
        {
            IntPtr handle = TryGetRhinoMainWindowHandle();

            if (handle == IntPtr.Zero)
            {
                QuanelinLogger.Warn("Could not resolve Rhino main window handle. Showing QUANELIN UI without owner.");
                return;
            }

            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.Owner = handle;
        }

        /// <summary>
        /// Looks up MainWindowHandle on RhinoApp by reflection: first as a public static
        /// parameterless method, then as a public static property. It returns the first IntPtr it
        /// gets. A missing member, a non-IntPtr value or an exception all end in IntPtr.Zero, which
        /// SetRhinoWindowOwner treats as no owner.
        /// </summary>
        private static IntPtr TryGetRhinoMainWindowHandle()
        {
            try
            {
                Type rhinoAppType = typeof(Rhino.RhinoApp);

                MethodInfo method = rhinoAppType.GetMethod("MainWindowHandle", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    object value = method.Invoke(null, null);
                    if (value is IntPtr)
                    {
                        return (IntPtr)value;
                    }
                }

                PropertyInfo property = rhinoAppType.GetProperty("MainWindowHandle", BindingFlags.Public | BindingFlags.Static);
                if (property != null)
                {
                    object value = property.GetValue(null, null);
                    if (value is IntPtr)
                    {
                        return (IntPtr)value;
                    }
                }
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Failed to resolve Rhino main window handle: " + ex.Message);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Picks the first page from the shared session: projects when already authenticated,
        /// otherwise the login form.
        /// </summary>
        private void ShowInitialView()
        {
            if (QuanelinRuntimeState.Current.IsAuthenticated)
            {
                ShowProjectsView();
            }
            else
            {
                ShowLoginView();
            }
        }

        /// <summary>
        /// Replaces the current page while keeping the footer, found by the "Footer" tag set in
        /// CreateFooter, and the log panel. Kept elements are re-added in their old order and the
        /// new page goes last, so the DockPanel's LastChildFill gives it all the remaining space.
        /// </summary>
        private void SetMainContent(UIElement view)
        {
            // Kept elements are collected before clearing, because Clear removes them too.
            List<UIElement> persistentBottomElements = new List<UIElement>();

            foreach (UIElement child in _root.Children)
            {
                // The match relies on the Tag string, so a footer built without Tag "Footer" would
                // be dropped on the first page change.
                if (ReferenceEquals(child, _logPanel) || (child is Grid && ((Grid)child).Tag as string == "Footer"))
                {
                    persistentBottomElements.Add(child);
                }
            }

            _root.Children.Clear();

            // Re-docking to the bottom keeps both kept elements below the page even after removal
            // and re-adding.
            foreach (UIElement element in persistentBottomElements)
            {
                if (element is Grid && ((Grid)element).Tag as string == "Footer")
                {
                    DockPanel.SetDock(element, Dock.Bottom);
                }

                if (ReferenceEquals(element, _logPanel))
                {
                    DockPanel.SetDock(element, Dock.Bottom);
                }

                _root.Children.Add(element);
            }

            // Added last so this page is the fill child.
            _root.Children.Add(view);
            // Refreshes the status block after every page swap; this does nothing while
            // _statusText is null.
            RefreshStatus();
        }

        /// <summary>
        /// Builds the login form, pre-filled from QuanelinCredentialManager.LoadLoginDefaults, with
        /// password login, SSO and a button that opens the product website.
        /// </summary>
        private void ShowLoginView()
        {
            // Must run before any button is created, so busy toggling only sees this page's
            // buttons.
            _operationButtons.Clear();

            Grid page = CreatePageCanvas();

            Grid panelGrid = new Grid
            {
                Width = 310,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 36, 0, 0)
            };

            Border panel = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 218, 218)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(24, 16, 24, 24),
                Background = Brushes.White
            };

            StackPanel stack = new StackPanel();

            stack.Children.Add(CreateQuanelinLogoBlock(true));
            stack.Children.Add(CreateHeading("Login", 22, new Thickness(0, 18, 0, 18)));

            QuanelinLoginDefaults loginDefaults = QuanelinCredentialManager.LoadLoginDefaults();
            string defaultUrl = loginDefaults.QuanelinUrl;
            // The username falls back to the session's stored email when no saved username is
            // present.
            string defaultUser = !string.IsNullOrWhiteSpace(loginDefaults.Username)
                ? loginDefaults.Username
                : QuanelinRuntimeState.Current.UserEmail;

            stack.Children.Add(CreateLabel("Url"));
            // A built-in URL is used when none was saved. The "?? string.Empty" for username and
            // password keeps the boxes from holding null.
            _urlBox = new TextBox
            {
                Height = 34,
                Text = defaultUrl ?? "https://app-dev.vendor.example/p4d",
                Margin = new Thickness(0, 3, 0, 12)
            };
            stack.Children.Add(_urlBox);

            stack.Children.Add(CreateLabel("Username"));
            _usernameBox = new TextBox
            {
                Height = 34,
                Text = defaultUser ?? string.Empty,
                Margin = new Thickness(0, 3, 0, 12)
            };
            stack.Children.Add(_usernameBox);

            stack.Children.Add(CreateLabel("Password"));
            _passwordBox = new PasswordBox
            {
                Height = 34,
                Password = loginDefaults.Password ?? string.Empty,
                Margin = new Thickness(0, 3, 0, 12)
            };
            stack.Children.Add(_passwordBox);

            _rememberMeBox = new CheckBox
            {
                Content = "Remember Me",
                IsChecked = loginDefaults.RememberMe,
                Margin = new Thickness(0, 0, 0, 16)
            };
            stack.Children.Add(_rememberMeBox);

            // Two equal star columns hold the buttons, with a fixed 12-unit gap column between
            // them.
            Grid loginButtonsGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 16)
            };
            loginButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            loginButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            loginButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Width 0 becomes NaN in CreateBlackButton, so the button stretches across its star
            // column.
            Button getQuanelinButton = CreateBlackButton("Get Quanelin.io!", 0, 36);
            getQuanelinButton.Click += (sender, args) => OpenExternalUrl(QuanelinWebsiteUrl);

            Button loginButton = CreatePrimaryButton("Log in", 0, 36);
            // The handler reads the boxes at click time, so edits made after the page was built
            // are used.
            loginButton.Click += async (sender, args) => await CompleteLoginFromViewAsync();

            Grid.SetColumn(getQuanelinButton, 0);
            Grid.SetColumn(loginButton, 2);

            loginButtonsGrid.Children.Add(getQuanelinButton);
            loginButtonsGrid.Children.Add(loginButton);
            stack.Children.Add(loginButtonsGrid);

            // Separates the password login buttons above from the SSO button below.
            UIElement orSeparator = CreateOrSeparator();
            stack.Children.Add(orSeparator);

            Button ssoButton = CreatePrimaryButton("SSO", 0, 40);
            ssoButton.Margin = new Thickness(0, 16, 0, 0);
            ssoButton.Click += async (sender, args) => await CompleteSsoLoginFromViewAsync();
            stack.Children.Add(ssoButton);

            panel.Child = stack;
            panelGrid.Children.Add(panel);
            page.Children.Add(panelGrid);

            // With _statusText null, RefreshStatus leaves the login page alone.
            _statusText = null;
            SetMainContent(page);
        }

        /// <summary>
        /// Rebuilds the projects page from the shared project list and the filter fields, and
        /// restores the last selected project.
        /// </summary>
        private void ShowProjectsView()
        {
            // The popup belongs to the previous filter panel. Closing it before the panel is
            // rebuilt keeps an old popup from staying open over the new page.
            if (_projectStatusPopup != null)
            {
                _projectStatusPopup.IsOpen = false;
            }

            _operationButtons.Clear();

            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            // Sample projects are added only when the list is empty and there is no session, so an
            // authenticated user with zero results sees an empty list.
            if (state.Projects.Count == 0 && !state.IsAuthenticated)
            {
                state.EnsureSampleProjects();
            }

            Grid page = CreateContentPage();

            StackPanel stack = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 0)
            };

            page.Children.Add(stack);

            stack.Children.Add(CreateHeading("Quanelin Projects", 24, new Thickness(0, 0, 0, 6)));
            stack.Children.Add(CreateSubText("Select a Quanelin project to open.", new Thickness(0, 0, 0, 14)));

            // Recreates the filter buttons, combo box and popup and reassigns their fields. The
            // new controls show the values still held in the filter fields.
            stack.Children.Add(CreateProjectFilterPanel());

            _projectList = CreateProjectListView();
            _projectList.ItemsSource = state.Projects;
            // Reselects the project remembered in the state, or the first row when it is not in
            // the list.
            RestoreProjectSelection(state.SelectedProjectId);
            // Double-click and the Open button share the same path.
            _projectList.MouseDoubleClick += async (sender, args) => await OpenSelectedProjectAsync();
            stack.Children.Add(_projectList);

            StackPanel buttons = CreateBottomRightButtonRow();

            Button logsProjectButton = CreatePrimaryButton("Logs", 102, 38);
            logsProjectButton.Click += (sender, args) => ToggleLogs();
            buttons.Children.Add(logsProjectButton);

            Button openButton = CreatePrimaryButton("Open", 102, 38);
            openButton.Click += async (sender, args) => await OpenSelectedProjectAsync();
            buttons.Children.Add(openButton);

            stack.Children.Add(buttons);
            // Runs after the filter panel exists, because CreateProjectFilterPanel creates the
            // count block this writes to.
            UpdateProjectCountText(state.Projects.Count);
            UpdatePortfolioScopeButtonVisuals();
            SetMainContent(page);
        }

        /// <summary>
        /// Builds the filter area: portfolio buttons, the typology combo box, the status popup and
        /// the project count. Every filter change updates its field and calls
        /// RefreshProjectsFromFiltersAsync, which returns at once without an authenticated session.
        /// </summary>
        private UIElement CreateProjectFilterPanel()
        {
            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };

            WrapPanel portfolioButtons = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Widths are fixed per label. Each button keeps its scope in Tag and is registered as
            // an operation button.
            _ownedByMeFilterButton = CreatePortfolioFilterButton("Owned by me", Quanelin.Core.Models.ProjectPortfolioScope.OwnedByMe, 112);
            _privateFilterButton = CreatePortfolioFilterButton("Private", Quanelin.Core.Models.ProjectPortfolioScope.Private, 82);
            _allFilterButton = CreatePortfolioFilterButton("All", Quanelin.Core.Models.ProjectPortfolioScope.All, 62);
            _sharedWithMeFilterButton = CreatePortfolioFilterButton("Shared with me", Quanelin.Core.Models.ProjectPortfolioScope.SharedWithMe, 132);
            portfolioButtons.Children.Add(_ownedByMeFilterButton);
            portfolioButtons.Children.Add(_privateFilterButton);
            portfolioButtons.Children.Add(_allFilterButton);
            portfolioButtons.Children.Add(_sharedWithMeFilterButton);
            panel.Children.Add(portfolioButtons);

            // Columns, left to right: typology, status button, a star spacer that pushes the count
            // to the right, and the count.
            Grid filterGrid = new Grid();
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // SelectedItem is set in the initializer, before the handler below is attached, so
            // building the panel does not start a fetch.
            _projectTypologyComboBox = new ComboBox
            {
                Width = 154,
                Height = 36,
                Padding = new Thickness(8, 2, 8, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ItemsSource = new[] { "All typologies", "Industrial", "Residential" },
                SelectedItem = _selectedProjectTypology,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // A blank selection counts as "All typologies", and choosing the value already
            // selected skips the fetch.
            _projectTypologyComboBox.SelectionChanged += async (sender, args) =>
            {
                string value = _projectTypologyComboBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(value))
                {
                    value = "All typologies";
                }

                if (string.Equals(_selectedProjectTypology, value, StringComparison.Ordinal))
                {
                    return;
                }

                _selectedProjectTypology = value;
                await RefreshProjectsFromFiltersAsync();
            };
            Grid.SetColumn(_projectTypologyComboBox, 0);
            filterGrid.Children.Add(_projectTypologyComboBox);

            Grid statusButtonHost = new Grid
            {
                Width = 154,
                Height = 36
            };

            // A ToggleButton whose checked state follows whether the status popup is open.
            _projectStatusFilterButton = new ToggleButton
            {
                Height = 36,
                Width = 154,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 8, 0),
                Background = Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 205, 212)),
                BorderThickness = new Thickness(1),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38)),
                FontSize = 12,
                Content = CreateStatusFilterButtonContent()
            };
            statusButtonHost.Children.Add(_projectStatusFilterButton);

            StackPanel statusFilterPanel = new StackPanel
            {
                MinWidth = 150
            };

            // The checkboxes take their state from the fields before any handler is attached, so
            // setting IsChecked here starts no fetch.
            CheckBox activeBox = CreateProjectStatusCheckBox("Active", _includeProjectActive);
            CheckBox onHoldBox = CreateProjectStatusCheckBox("On Hold", _includeProjectOnHold);
            CheckBox completedBox = CreateProjectStatusCheckBox("Completed", _includeProjectCompleted);
            CheckBox archivedBox = CreateProjectStatusCheckBox("Archived", _includeProjectArchived);

            // Each checkbox updates its flag, relabels the status button, then refetches. The
            // label changes even when no session exists and the fetch returns early. With the
            // default flags, unchecking Active gives "On Hold +1".
            activeBox.Checked += async (sender, args) => { _includeProjectActive = true; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            activeBox.Unchecked += async (sender, args) => { _includeProjectActive = false; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            onHoldBox.Checked += async (sender, args) => { _includeProjectOnHold = true; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            onHoldBox.Unchecked += async (sender, args) => { _includeProjectOnHold = false; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            completedBox.Checked += async (sender, args) => { _includeProjectCompleted = true; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            completedBox.Unchecked += async (sender, args) => { _includeProjectCompleted = false; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            archivedBox.Checked += async (sender, args) => { _includeProjectArchived = true; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };
            archivedBox.Unchecked += async (sender, args) => { _includeProjectArchived = false; UpdateProjectStatusFilterLabel(); await RefreshProjectsFromFiltersAsync(); };

            statusFilterPanel.Children.Add(activeBox);
            statusFilterPanel.Children.Add(onHoldBox);
            statusFilterPanel.Children.Add(completedBox);
            statusFilterPanel.Children.Add(archivedBox);

            // StaysOpen false closes the popup on a click outside it. That raises Closed, which
            // unchecks the toggle below.
            _projectStatusPopup = new Popup
            {
                PlacementTarget = _projectStatusFilterButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 205, 212)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 4, 0, 0),
                    Child = statusFilterPanel
                }
            };

            // Local copies tie these lambdas to this panel's button and popup, since the fields
            // are overwritten whenever the projects page is rebuilt.
            ToggleButton statusToggle = _projectStatusFilterButton;
            Popup statusPopup = _projectStatusPopup;
            statusToggle.Checked += (sender, args) =>
            {
                statusPopup.IsOpen = true;
            };
            statusToggle.Unchecked += (sender, args) =>
            {
                statusPopup.IsOpen = false;
            };
            // Keeps the toggle in step when the popup closes by itself, so the next click opens it
            // again instead of only unchecking.
            statusPopup.Closed += (sender, args) =>
            {
                statusToggle.IsChecked = false;
            };

            Grid.SetColumn(statusButtonHost, 1);
            filterGrid.Children.Add(statusButtonHost);

            // Replaced by "Loading projects..." or the count during refreshes.
            _projectCountTextBlock = new TextBlock
            {
                Text = "0 projects",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 109, 118)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 0, 2, 0),
                FontSize = 12
            };
            Grid.SetColumn(_projectCountTextBlock, 3);
            filterGrid.Children.Add(_projectCountTextBlock);

            panel.Children.Add(filterGrid);
            return panel;
        }

        /// <summary>
        /// Creates one portfolio scope button. A click is ignored while an operation runs or when
        /// its scope is already selected; otherwise the scope is stored, the button colours are
        /// updated and the list is refetched.
        /// </summary>
        private Button CreatePortfolioFilterButton(string text, Quanelin.Core.Models.ProjectPortfolioScope scope, double width)
        {
            Button button = new Button
            {
                Content = text,
                Width = width,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 0, 12, 0),
                Background = Brushes.White,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 221, 227)),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Tag = scope
            };

            RegisterOperationButton(button);
            button.Click += async (sender, args) =>
            {
                // Registered buttons are already disabled while busy; this check also refuses the
                // click, so the scope never changes during an operation.
                if (_activeOperationCts != null)
                {
                    return;
                }

                // The scope comes back from the Tag set above.
                Quanelin.Core.Models.ProjectPortfolioScope nextScope = (Quanelin.Core.Models.ProjectPortfolioScope)button.Tag;
                if (_selectedProjectPortfolioScope == nextScope)
                {
                    return;
                }

                _selectedProjectPortfolioScope = nextScope;
                UpdatePortfolioScopeButtonVisuals();
                await RefreshProjectsFromFiltersAsync();
            };
            return button;
        }

        /// <summary>
        /// Styled checkbox only; the caller attaches its handlers.
        /// </summary>
        private static CheckBox CreateProjectStatusCheckBox(string text, bool isChecked)
        {
            return new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                Margin = new Thickness(0, 3, 0, 3),
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38))
            };
        }

        /// <summary>
        /// Content of the status button: a label trimmed with an ellipsis when too long, and a
        /// chevron in an auto-width column.
        /// </summary>
        private UIElement CreateStatusFilterButtonContent()
        {
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            TextBlock label = new TextBlock
            {
                Text = GetProjectStatusFilterLabel(),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The tag lets UpdateProjectStatusFilterLabel find this block again without a field
            // for it.
            label.Tag = "StatusLabel";
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            TextBlock chevron = new TextBlock
            {
                Text = "⌄",
                FontSize = 14,
                Margin = new Thickness(8, 0, 0, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevron, 1);
            grid.Children.Add(chevron);

            return grid;
        }

        /// <summary>
        /// Rewrites the label inside the status button by searching its content grid for the
        /// "StatusLabel" tag. It returns quietly when the button or the grid is missing.
        /// </summary>
        private void UpdateProjectStatusFilterLabel()
        {
            if (_projectStatusFilterButton == null)
            {
                return;
            }

            Grid content = _projectStatusFilterButton.Content as Grid;
            if (content == null)
            {
                return;
            }

            foreach (object child in content.Children)
            {
                TextBlock block = child as TextBlock;
                if (block != null && string.Equals(block.Tag as string, "StatusLabel", StringComparison.Ordinal))
                {
                    block.Text = GetProjectStatusFilterLabel();
                    return;
                }
            }
        }

        /// <summary>
        /// Summarizes the selected statuses for the button label. 0 selected gives "No statuses",
        /// all 4 give "All statuses" and 1 gives its name. Otherwise it shows the first in Active,
        /// On Hold, Completed, Archived order plus a count, so Completed and Archived give
        /// "Completed +1".
        /// </summary>
        private string GetProjectStatusFilterLabel()
        {
            List<string> selected = GetSelectedProjectStatuses();
            if (selected.Count == 0)
            {
                return "No statuses";
            }

            // 4 is the number of flags GetSelectedProjectStatuses checks, so the two must stay in
            // step.
            if (selected.Count == 4)
            {
                return "All statuses";
            }

            if (selected.Count == 1)
            {
                return selected[0];
            }

            return selected[0] + " +" + (selected.Count - 1);
        }

        /// <summary>
        /// Returns status names in a fixed order. The same strings feed both the label and the
        /// query sent to the API, and the list may be empty.
        /// </summary>
        private List<string> GetSelectedProjectStatuses()
        {
            List<string> selected = new List<string>();
            if (_includeProjectActive)
            {
                selected.Add("Active");
            }
            if (_includeProjectOnHold)
            {
                selected.Add("On Hold");
            }
            if (_includeProjectCompleted)
            {
                selected.Add("Completed");
            }
            if (_includeProjectArchived)
            {
                selected.Add("Archived");
            }

            return selected;
        }

        /// <summary>
        /// Turns the filter fields into a query. The "All typologies" sentinel, in any letter case,
        /// becomes a null typology, while "Industrial" is sent as is. Each call builds a new status
        /// list.
        /// </summary>
        private Quanelin.Core.Models.ProjectQuery BuildProjectQuery()
        {
            return new Quanelin.Core.Models.ProjectQuery
            {
                Scope = _selectedProjectPortfolioScope,
                Typology = string.Equals(_selectedProjectTypology, "All typologies", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : _selectedProjectTypology,
                Statuses = GetSelectedProjectStatuses()
            };
        }

        /// <summary>
        /// Restyles the four scope buttons so only the selected scope is highlighted; a missing
        /// button is skipped.
        /// </summary>
        private void UpdatePortfolioScopeButtonVisuals()
        {
            ApplyPortfolioScopeButtonVisual(_ownedByMeFilterButton, Quanelin.Core.Models.ProjectPortfolioScope.OwnedByMe);
            ApplyPortfolioScopeButtonVisual(_privateFilterButton, Quanelin.Core.Models.ProjectPortfolioScope.Private);
            ApplyPortfolioScopeButtonVisual(_allFilterButton, Quanelin.Core.Models.ProjectPortfolioScope.All);
            ApplyPortfolioScopeButtonVisual(_sharedWithMeFilterButton, Quanelin.Core.Models.ProjectPortfolioScope.SharedWithMe);
        }

        private void ApplyPortfolioScopeButtonVisual(Button button, Quanelin.Core.Models.ProjectPortfolioScope scope)
        {
            if (button == null)
            {
                return;
            }

            // The selected button gets the filled colour with white text; the others go back to
            // white with a grey border.
            bool selected = _selectedProjectPortfolioScope == scope;
            button.Background = selected
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 102, 197))
                : Brushes.White;
            button.BorderBrush = selected
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 102, 197))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 221, 227));
            button.Foreground = selected
                ? Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 38));
        }

        /// <summary>
        /// Refetches projects for the current filters. Each call cancels the previous refresh,
        /// numbers itself and applies its result only if no newer refresh has started, keeping the
        /// current selection where it can. It skips BeginUiOperation and disables only the list
        /// while loading. Without an authenticated session it returns at once.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshProjectsFromFiltersAsync()
        {
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            if (!state.IsAuthenticated || state.Auth == null)
            {
                return;
            }

            // Cancelling the older token makes its awaited fetch end in
            // OperationCanceledException, which that call logs and otherwise ignores.
            if (_projectFilterRefreshCts != null)
            {
                _projectFilterRefreshCts.Cancel();
            }

            // The using disposes this source when the method ends. By then the finally below has
            // cleared the field if it still pointed here, so a later refresh does not cancel a
            // disposed source.
            using (System.Threading.CancellationTokenSource refreshCts = new System.Threading.CancellationTokenSource())
            {
                _projectFilterRefreshCts = refreshCts;
                // Interlocked makes the increment atomic. The captured value is compared again
                // after the await.
                int requestVersion = System.Threading.Interlocked.Increment(ref _projectFilterRequestVersion);
                // Remembers the row selected now, or the state's selected id when no project row
                // is selected, so the same project can be reselected in the new list.
                string selectedProjectId = _projectList != null && _projectList.SelectedItem is QuanelinProjectDto
                    ? ((QuanelinProjectDto)_projectList.SelectedItem).Id
                    : state.SelectedProjectId;
                // The query is built before the await, so it reflects the filters at the moment of
                // this call.
                Quanelin.Core.Models.ProjectQuery query = BuildProjectQuery();

                if (_projectList != null)
                {
                    _projectList.IsEnabled = false;
                }
                SetProjectCountText("Loading projects...");

                QuanelinLogger.Info(
                    "[P4D-33676][Projects] Fetching | " +
                    "scope=" + query.Scope +
                    "; typology=" + (string.IsNullOrWhiteSpace(query.Typology) ? "All" : query.Typology) +
                    "; statuses=" + string.Join(",", query.Statuses));

                try
                {
                    // query.Clone() hands the client a separate query object from the one logged
                    // above.
                    List<Quanelin.Core.Models.Project> projects = await GetProjectApiClient().GetProjectsAsync(query.Clone(), refreshCts.Token);
                    // Catches a cancel that arrives after the fetch returned but before its result
                    // is used.
                    refreshCts.Token.ThrowIfCancellationRequested();

                    // A newer refresh has started; its result wins and this one is dropped.
                    if (requestVersion != _projectFilterRequestVersion)
                    {
                        return;
                    }

                    // Replaces the shared list, then rebuilds the list view and reselects the
                    // remembered project or the first row.
                    state.SetProjectsFromCore(projects);
                    RefreshProjectListItems(selectedProjectId);
                    UpdateProjectCountText(state.Projects.Count);
                    UpdateOperationStatus("Fetched " + state.Projects.Count + " QUANELIN project(s).", false, 100);
                    QuanelinLogger.Info("[P4D-33676][Projects] UI updated. Count=" + state.Projects.Count + ".");
                }
                catch (OperationCanceledException)
                {
                    // Expected when a newer refresh cancels this one; nothing in the UI changes
                    // here.
                    QuanelinLogger.Info("[P4D-33676][Projects] Superseded project-filter request cancelled.");
                }
                catch (Exception ex)
                {
                    // An error from a stale request is ignored, so only the newest request can
                    // clear the list.
                    if (requestVersion != _projectFilterRequestVersion)
                    {
                        return;
                    }

                    // On failure the list is emptied and the count shows "Projects unavailable",
                    // rather than keeping results that no longer match the filters.
                    state.SetProjectsFromCore(new List<Quanelin.Core.Models.Project>());
                    RefreshProjectListItems(null);
                    SetProjectCountText("Projects unavailable");
                    QuanelinLogger.Error("[P4D-33676][Projects] Failed to apply portfolio filters.", ex);
                    MessageBox.Show(this, ex.Message, "QUANELIN Projects Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Only the newest request re-enables the list, so an older one finishing first
                    // does not enable it while the newer fetch is still loading.
                    if (requestVersion == _projectFilterRequestVersion && _projectList != null)
                    {
                        _projectList.IsEnabled = true;
                    }

                    // Clears the field only if it still points to this request's source; a newer
                    // request's source is left in place.
                    if (ReferenceEquals(_projectFilterRefreshCts, refreshCts))
                    {
                        _projectFilterRefreshCts = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the client from the current session on first use and caches it until a login
        /// resets the field.
        /// </summary>
        private Quanelin.Core.Services.QuanelinApiClient GetProjectApiClient()
        {
            if (_projectApiClient == null)
            {
                _projectApiClient = QuanelinRuntimeState.Current.CreateApiClient();
            }

            return _projectApiClient;
        }

        /// <summary>
        /// Setting ItemsSource to null first forces the ListView to rebuild even when the same list
        /// instance comes back. Reassigning an unchanged value raises no change, and List&lt;T&gt;
        /// sends no notifications.
        /// </summary>
        private void RefreshProjectListItems(string selectedProjectId)
        {
            if (_projectList == null)
            {
                return;
            }

            _projectList.ItemsSource = null;
            _projectList.ItemsSource = QuanelinRuntimeState.Current.Projects;
            RestoreProjectSelection(selectedProjectId);
        }

        /// <summary>
        /// Selects the row whose id matches, else row 0. An empty list or a missing list view
        /// leaves the selection untouched.
        /// </summary>
        private void RestoreProjectSelection(string selectedProjectId)
        {
            if (_projectList == null || _projectList.Items.Count == 0)
            {
                return;
            }

            int selectedIndex = FindProjectIndexById(selectedProjectId);
            _projectList.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }

        /// <summary>
        /// Picks singular or plural: 1 gives "1 project", 0 gives "0 projects" and 12 gives "12
        /// projects".
        /// </summary>
        private void UpdateProjectCountText(int count)
        {
            SetProjectCountText(count == 1 ? "1 project" : count + " projects");
        }

        /// <summary>
        /// Null text is shown as empty. It does nothing before the filter panel has created the
        /// block.
        /// </summary>
        private void SetProjectCountText(string text)
        {
            if (_projectCountTextBlock != null)
            {
                _projectCountTextBlock.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the scenarios page for the selected project. It offers Return, Access
        /// Building(s), and two generation buttons that differ only in metadata mode.
        /// </summary>
        private void ShowScenariosView()
        {
            _operationButtons.Clear();

            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            // Sample scenarios are used only without a session. The fixed project id fills in when
            // no project is selected.
            if (state.Scenarios.Count == 0 && state.Auth == null)
            {
                state.EnsureSampleScenarios(state.SelectedProjectId ?? "project-2025033875");
            }

            Grid page = CreateContentPage();

            StackPanel stack = new StackPanel();
            page.Children.Add(stack);

            string displayProjectName = string.IsNullOrWhiteSpace(state.SelectedProjectName) ? "Project" : state.SelectedProjectName;
            stack.Children.Add(CreateHeading(displayProjectName, 24, new Thickness(0, 0, 0, 8)));
            stack.Children.Add(CreateSubText("Select a scenario and import mode.", new Thickness(0, 0, 0, 10)));

            _scenarioList = CreateScenarioListView();
            _scenarioList.ItemsSource = state.Scenarios;

            // Initial selection: the remembered scenario id if found; else row index 6 when there
            // are more than 6 rows; else row 0. With 10 rows and no remembered id, the seventh row
            // is selected.
            if (_scenarioList.Items.Count > 0)
            {
                int selectedScenarioIndex = FindScenarioIndexById(state.SelectedScenarioId);

                if (selectedScenarioIndex >= 0)
                {
                    _scenarioList.SelectedIndex = selectedScenarioIndex;
                }
                else if (_scenarioList.Items.Count > 6)
                {
                    _scenarioList.SelectedIndex = 6;
                }
                else
                {
                    _scenarioList.SelectedIndex = 0;
                }
            }

            // Attached after the initial selection, so building the page does not push a selection
            // into the state. The action handlers call SelectScenarioFromList themselves to pick
            // it up.
            _scenarioList.SelectionChanged += (sender, args) =>
            {
                SelectScenarioFromList();
            };

            stack.Children.Add(_scenarioList);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            Button backButton = CreatePrimaryButton("Return", 110, 40);
            backButton.Click += (sender, args) => ReturnToProjectsView();
            buttons.Children.Add(backButton);

            Button accessBuildingsButton = CreatePrimaryButton("Access Building(s)", 152, 40);
            accessBuildingsButton.ToolTip = "Opens the solved building list for the selected scenario. Geometry is not generated until a building-page action is selected.";
            accessBuildingsButton.Click += async (sender, args) => await AccessSelectedScenarioBuildingsAsync();
            buttons.Children.Add(accessBuildingsButton);

            Button geometryButton = CreatePrimaryButton("Create Geometry", 176, 40);
            geometryButton.ToolTip = "Creates only the selected scenario SITE model, with QUANELIN element ID and internal generation tracking.";
            // Create Geometry and Create Geometry ++ both request all disciplines. They differ
            // only in metadata mode: IdOnly versus MapperConfigExtended.
            geometryButton.Click += async (sender, args) => await GenerateSelectedScenarioModelAsync(
                QuanelinGenerationDisciplineFilter.All,
                QuanelinMetadataMode.IdOnly);
            buttons.Children.Add(geometryButton);

            Button geometryPlusPlusButton = CreatePrimaryButton("Create Geometry ++", 196, 40);
            geometryPlusPlusButton.ToolTip = "Creates only the selected scenario SITE model and attaches MapperConfig metadata/properties as Rhino UserStrings.";
            geometryPlusPlusButton.Click += async (sender, args) => await GenerateSelectedScenarioModelAsync(
                QuanelinGenerationDisciplineFilter.All,
                QuanelinMetadataMode.MapperConfigExtended);
            buttons.Children.Add(geometryPlusPlusButton);

            stack.Children.Add(buttons);
            SetMainContent(page);
        }

        /// <summary>
        /// Goes back to the projects page after clearing the scenario and model selection. While an
        /// operation runs it logs a warning and stays put.
        /// </summary>
        private void ReturnToProjectsView()
        {
            try
            {
                if (_activeOperationCts != null)
                {
                    QuanelinLogger.Warn("Cannot return while a QUANELIN operation is still running. Please wait or cancel first.");
                    return;
                }

                // Clears scenario id, name and model id so the next project open starts without a
                // stale scenario, and drops the reference to the old scenario list.
                Action showProjects = () =>
                {
                    QuanelinRuntimeState state = QuanelinRuntimeState.Current;
                    state.SelectedScenarioId = null;
                    state.SelectedScenarioName = null;
                    state.SelectedModelId = null;
                    _scenarioList = null;
                    ShowProjectsView();
                    QuanelinLogger.Info("Returned to QUANELIN projects view.");
                };

                // Both branches queue the swap with BeginInvoke, so it runs after the current
                // click handler has returned instead of while the clicked button's page is being
                // replaced.
                if (Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(showProjects);
                }
                else
                {
                    Dispatcher.BeginInvoke(showProjects);
                }
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to return to QUANELIN projects view.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Return Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Linear, case-insensitive search of the shared project list. A blank id or no match gives
        /// -1, and with duplicate ids the first match wins.
        /// </summary>
        private int FindProjectIndexById(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return -1;
            }

            List<QuanelinProjectDto> projects = QuanelinRuntimeState.Current.Projects;
            for (int i = 0; i < projects.Count; i++)
            {
                if (string.Equals(projects[i].Id, projectId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The same lookup for scenarios: case-insensitive, -1 on a blank id or no match, first
        /// match on duplicates.
        /// </summary>
        private int FindScenarioIndexById(string scenarioId)
        {
            if (string.IsNullOrWhiteSpace(scenarioId))
            {
                return -1;
            }

            List<QuanelinScenarioDto> scenarios = QuanelinRuntimeState.Current.Scenarios;
            for (int i = 0; i < scenarios.Count; i++)
            {
                if (string.Equals(scenarios[i].Id, scenarioId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Login page frame with a 36-unit top margin; content pages use 54 instead.
        /// </summary>
        private Grid CreatePageCanvas()
        {
            return new Grid
            {
                Background = Brushes.White,
                Margin = new Thickness(90, 36, 78, 8)
            };
        }

        private Grid CreateContentPage()
        {
            return new Grid
            {
                Background = Brushes.White,
                Margin = new Thickness(90, 54, 78, 8)
            };
        }

        /// <summary>
        /// Builds the persistent footer: the knowledge-base link, the operation status (text,
        /// progress bar and Cancel) and the version label. SetMainContent looks for the "Footer"
        /// tag to keep it across page changes.
        /// </summary>
        private Grid CreateFooter()
        {
            Grid footer = new Grid
            {
                Tag = "Footer",
                Height = 66,
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // A star column on the left pushes the status panel and the version label to the right
            // edge.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel footerQuanelinContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            footerQuanelinContent.Children.Add(CreateSmallQuanelinIcon());

            footerQuanelinContent.Children.Add(new TextBlock
            {
                Text = "Quanelin Knowledge base",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                Foreground = Brushes.Black,
                Margin = new Thickness(8, 0, 0, 0)
            });

            // A borderless, transparent button, so the icon and text read as a link.
            Button footerQuanelinButton = new Button
            {
                Content = footerQuanelinContent,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(92, 0, 0, 0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                ToolTip = "Open QUANELIN support / knowledge base"
            };
            footerQuanelinButton.Click += (sender, args) => OpenExternalUrl(QuanelinKnowledgeBaseUrl);

            StackPanel operationStatusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 0, 24, 0)
            };

            // Fixed width with an ellipsis, so long progress messages do not shift the version
            // label.
            _operationStatusText = new TextBlock
            {
                Text = "Ready",
                Width = 320,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(70, 70, 70)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            operationStatusPanel.Children.Add(_operationStatusText);

            // Hidden and at 0 until SetUiBusy shows it. Values are percentages from 0 to 100.
            _operationProgressBar = new ProgressBar
            {
                Width = 190,
                Height = 8,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            operationStatusPanel.Children.Add(_operationProgressBar);

            // Hidden and disabled until a cancellable operation starts; SetUiBusy controls both.
            _cancelOperationButton = new Button
            {
                Content = "Cancel",
                Width = 78,
                Height = 28,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(8, 0, 8, 0),
                Foreground = Brushes.Black,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 238, 238)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 180, 180)),
                FontSize = 12,
                IsEnabled = false,
                Visibility = Visibility.Collapsed
            };
            // Only signals the token. Work stops at its next cancellation check.
            _cancelOperationButton.Click += (sender, args) => CancelActiveOperation();
            operationStatusPanel.Children.Add(_cancelOperationButton);

            _footerVersionText = new TextBlock
            {
                Text = PluginVersion,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black,
                Margin = new Thickness(0, 0, 78, 0)
            };

            Grid.SetColumn(footerQuanelinButton, 0);
            Grid.SetColumn(operationStatusPanel, 1);
            Grid.SetColumn(_footerVersionText, 2);
            footer.Children.Add(footerQuanelinButton);
            footer.Children.Add(operationStatusPanel);
            footer.Children.Add(_footerVersionText);

            return footer;
        }

        /// <summary>
        /// Three columns bound to Name, Typology and LastModifiedText on each project row. Single
        /// selection, because the open path reads SelectedItem.
        /// </summary>
        private ListView CreateProjectListView()
        {
            ListView list = new ListView
            {
                Height = 326,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 228, 232)),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                SelectionMode = SelectionMode.Single
            };

            GridView view = new GridView();
            view.Columns.Add(CreateTextColumn("Name", "Name", 310));
            view.Columns.Add(CreateTextColumn("Typology", "Typology", 140));
            view.Columns.Add(CreateTextColumn("Last Modified", "LastModifiedText", 220));
            list.View = view;

            return list;
        }

        /// <summary>
        /// Two columns, Name and LastModifiedText, and no border, unlike the project list.
        /// </summary>
        private ListView CreateScenarioListView()
        {
            ListView list = new ListView
            {
                Height = 394,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                SelectionMode = SelectionMode.Single
            };

            GridView view = new GridView();
            view.Columns.Add(CreateTextColumn("Name", "Name", 260));
            view.Columns.Add(CreateTextColumn("Last Modified", "LastModifiedText", 260));
            list.View = view;

            return list;
        }

        /// <summary>
        /// The binding path names a property on each row object. A wrong name leaves the cell empty
        /// rather than throwing, since WPF binding errors are not raised as exceptions.
        /// </summary>
        private GridViewColumn CreateTextColumn(string header, string binding, double width)
        {
            return new GridViewColumn
            {
                Header = header,
                Width = width,
                DisplayMemberBinding = new Binding(binding)
            };
        }

        private StackPanel CreateBottomRightButtonRow()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
        }

        private TextBlock CreateHeading(string text, double fontSize, Thickness margin)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Margin = margin
            };
        }

        private TextBlock CreateSubText(string text, Thickness margin)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = Brushes.Black,
                Margin = margin
            };
        }

        private TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = Brushes.Black
            };
        }

        /// <summary>
        /// Logo image; CreateEmbeddedImage falls back to the small icon when the named resource is
        /// missing.
        /// </summary>
        private UIElement CreateQuanelinLogoBlock(bool centered)
        {
            Image logo = CreateEmbeddedImage("quanelin+name-200.png", 112, 66);
            logo.HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            logo.Margin = new Thickness(0, 0, 0, 0);
            return logo;
        }

        /// <summary>
        /// Uniform stretch keeps the aspect ratio inside the given box.
        /// </summary>
        private Image CreateEmbeddedImage(string resourceFileName, double width, double height)
        {
            Image image = new Image
            {
                Width = width,
                Height = height,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            System.Windows.Media.Imaging.BitmapImage bitmap = TryLoadEmbeddedBitmap(resourceFileName);
            if (bitmap != null)
            {
                image.Source = bitmap;
                return image;
            }

            // Second attempt with the small icon. If that also fails, Source is null and the image
            // shows nothing.
            image.Source = TryLoadEmbeddedBitmap("quanelin-32.png");
            return image;
        }

        private UIElement CreateSmallQuanelinIcon()
        {
            return CreateEmbeddedImage("quanelin-32.png", 24, 28);
        }

        /// <summary>
        /// Loads a bitmap from the assembly's embedded resources by file name. It returns null when
        /// the resource is missing or fails to decode.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage TryLoadEmbeddedBitmap(string resourceFileName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = FindEmbeddedResourceName(assembly, resourceFileName);
                if (string.IsNullOrWhiteSpace(resourceName))
                {
                    return null;
                }

                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes the bitmap read the whole stream during EndInit. This is
                    // required because the using block disposes the stream right afterwards.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Failed to load embedded QUANELIN logo resource '" + resourceFileName + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with the file name, ignoring case;
        /// "quanelin-32.png" matches "Some.Namespace.quanelin-32.png". The second test accepts any
        /// such ending, so manifest order decides between names that share the suffix. A null
        /// assembly or blank file name gives null.
        /// </summary>
        private static string FindEmbeddedResourceName(Assembly assembly, string resourceFileName)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(resourceFileName))
            {
                return null;
            }

            string[] names = assembly.GetManifestResourceNames();
            foreach (string name in names)
            {
                if (name.EndsWith("." + resourceFileName, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// "OR" text centred between two 1-unit lines in equal star columns.
        /// </summary>
        private UIElement CreateOrSeparator()
        {
            Grid separator = new Grid
            {
                Height = 18
            };

            separator.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            separator.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            separator.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border leftLine = new Border
            {
                Height = 1,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 220, 220)),
                VerticalAlignment = VerticalAlignment.Center
            };

            TextBlock text = new TextBlock
            {
                Text = "OR",
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            Border rightLine = new Border
            {
                Height = 1,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 220, 220)),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(leftLine, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumn(rightLine, 2);

            separator.Children.Add(leftLine);
            separator.Children.Add(text);
            separator.Children.Add(rightLine);

            return separator;
        }

        /// <summary>
        /// Blue filled button. A width of 0 or less becomes NaN, which lets WPF size it from its
        /// container or content. It is registered for busy toggling, which includes navigation
        /// buttons such as Return.
        /// </summary>
        private Button CreatePrimaryButton(string text, double width, double height)
        {
            Button button = new Button
            {
                Content = text,
                Width = width <= 0 ? double.NaN : width,
                Height = height,
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 0, 10, 0),
                Foreground = Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212)),
                FontSize = 13
            };
            RegisterOperationButton(button);
            return button;
        }

        /// <summary>
        /// Grey variant, registered for busy toggling like the other button factories.
        /// </summary>
        private Button CreateSecondaryButton(string text, double width, double height)
        {
            Button button = new Button
            {
                Content = text,
                Width = width,
                Height = height,
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 0, 10, 0),
                Foreground = Brushes.Black,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 238, 238)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 180, 180)),
                FontSize = 12
            };
            RegisterOperationButton(button);
            return button;
        }

        /// <summary>
        /// Black variant with no margin. A width of 0 or less becomes NaN, as in
        /// CreatePrimaryButton.
        /// </summary>
        private Button CreateBlackButton(string text, double width, double height)
        {
            Button button = new Button
            {
                Content = text,
                Width = width <= 0 ? double.NaN : width,
                Height = height,
                Margin = new Thickness(0),
                Padding = new Thickness(10, 0, 10, 0),
                Foreground = Brushes.White,
                Background = Brushes.Black,
                BorderBrush = Brushes.Black,
                FontSize = 13
            };
            RegisterOperationButton(button);
            return button;
        }

        /// <summary>
        /// Sets a new button's enabled state from the current busy flag, so a page built during an
        /// operation starts disabled. It then adds the button to the list SetUiBusy walks.
        /// </summary>
        private void RegisterOperationButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.IsEnabled = _activeOperationCts == null;
            _operationButtons.Add(button);
        }

        /// <summary>
        /// SSO login that needs only the URL. It runs the SSO flow, stores the session and saves
        /// preferences without a password, then fetches projects and shows the projects page. On
        /// cancel or failure the login page stays.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteSsoLoginFromViewAsync()
        {
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            string url = _urlBox == null ? null : _urlBox.Text;
            string user = _usernameBox == null ? null : _usernameBox.Text;
            // IsChecked is a nullable bool; only true counts as remember.
            bool rememberMe = _rememberMeBox != null && _rememberMeBox.IsChecked == true;

            if (string.IsNullOrWhiteSpace(url))
            {
                QuanelinLogger.Warn("Please enter QUANELIN URL before using SSO.");
                return;
            }

            // Opens the operation bracket; the finally closes it on every path.
            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Starting Microsoft SSO...", true);
            try
            {
                QuanelinLogger.Info("DalvaLia Microsoft SSO started.");

                // The config carries an empty password because SSO needs none. The username is
                // trimmed, or empty when blank.
                Quanelin.Core.Config.IAppConfig config = new Quanelin.Core.Config.AppConfig
                {
                    QuanelinUrl = url,
                    UserEmail = string.IsNullOrWhiteSpace(user) ? string.Empty : user.Trim(),
                    UserPassword = string.Empty,
                    RememberMe = rememberMe
                };

                Quanelin.Core.Services.QuanelinSsoAuthService ssoService =
                    new Quanelin.Core.Services.QuanelinSsoAuthService(config);

                // The token is not passed here. A cancel takes effect at the check right after
                // this call returns.
                Quanelin.Core.Models.AuthDto auth = await ssoService.AuthenticateWithMicrosoftAsync(user);
                cancellationToken.ThrowIfCancellationRequested();

                // Stores the new session, then drops the cached API client so the project fetch
                // builds one for this session.
                state.CompleteRealLogin(auth, url);
                _projectApiClient = null;

                // The email returned in the session is preferred over the typed name for what is
                // remembered.
                string rememberedUser = !string.IsNullOrWhiteSpace(state.UserEmail) ? state.UserEmail : user;
                QuanelinCredentialManager.PersistLoginPreferences(url, rememberedUser, rememberMe, null);
                QuanelinLogger.Info("DalvaLia SSO completed. User=" + state.UserEmail + "; Tenant=" + state.TenantName + "; Environment=" + state.EnvironmentName);

                // If the project fetch fails, the session stored above remains and the catch below
                // shows the error while the login page stays.
                await FetchProjectsAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Built after the fetch, so the page shows the fresh list and count.
                ShowProjectsView();
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("QUANELIN SSO/project loading cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("DalvaLia SSO failed.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN SSO Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EndUiOperation();
            }
        }

        /// <summary>
        /// Password login. URL, username and password must all be non-blank; otherwise a warning is
        /// logged and nothing starts. On success it stores the session, saves preferences including
        /// the password, fetches projects and shows the projects page.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteLoginFromViewAsync()
        {
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            string url = _urlBox == null ? null : _urlBox.Text;
            string user = _usernameBox == null ? null : _usernameBox.Text;
            string password = _passwordBox == null ? null : _passwordBox.Password;
            bool rememberMe = _rememberMeBox != null && _rememberMeBox.IsChecked == true;

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            {
                QuanelinLogger.Warn("Please enter QUANELIN URL, username, and password.");
                return;
            }

            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Logging in...", true);
            try
            {
                QuanelinLogger.Info("DalvaLia login started.");

                // The password goes straight to AuthenticateAsync rather than through the config.
                Quanelin.Core.Config.IAppConfig config = new Quanelin.Core.Config.AppConfig
                {
                    QuanelinUrl = url,
                    UserEmail = user,
                    UserPassword = string.Empty,
                    RememberMe = rememberMe
                };

                Quanelin.Core.Services.QuanelinAuthService authService = new Quanelin.Core.Services.QuanelinAuthService(config);
                // The token is not passed; cancellation is checked once authentication returns.
                Quanelin.Core.Models.AuthDto auth = await authService.AuthenticateAsync(user, password);
                cancellationToken.ThrowIfCancellationRequested();

                state.CompleteRealLogin(auth, url);
                _projectApiClient = null;

                // Whether the password is kept is left to QuanelinCredentialManager, which
                // receives it along with rememberMe.
                QuanelinCredentialManager.PersistLoginPreferences(url, user, rememberMe, password);
                QuanelinLogger.Info("DalvaLia login completed. Tenant=" + state.TenantName + "; Environment=" + state.EnvironmentName);

                await FetchProjectsAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                ShowProjectsView();
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("QUANELIN login/project loading cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("DalvaLia login failed.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EndUiOperation();
            }
        }

        /// <summary>
        /// Initial project fetch made right after login, using the caller's operation token. It
        /// throws when there is no session. It fills the shared list but leaves the list view
        /// alone; the caller's ShowProjectsView builds that.
        /// </summary>
        private async System.Threading.Tasks.Task FetchProjectsAsync(System.Threading.CancellationToken cancellationToken)
        {
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            if (!state.IsAuthenticated || state.Auth == null)
            {
                throw new InvalidOperationException("Please login before loading projects.");
            }

            // Uses the current filter fields, so filters chosen earlier in the window's life apply
            // to the first fetch.
            Quanelin.Core.Models.ProjectQuery query = BuildProjectQuery();
            UpdateOperationStatus("Fetching QUANELIN projects from API...", true, 0);
            QuanelinLogger.Info(
                "[P4D-33676][Projects] Initial fetch | " +
                "scope=" + query.Scope +
                "; typology=" + (string.IsNullOrWhiteSpace(query.Typology) ? "All" : query.Typology) +
                "; statuses=" + string.Join(",", query.Statuses));

            List<Quanelin.Core.Models.Project> projects = await GetProjectApiClient().GetProjectsAsync(query.Clone(), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Replaces the shared list that ShowProjectsView binds to next.
            state.SetProjectsFromCore(projects);
            UpdateOperationStatus("Fetched " + state.Projects.Count + " QUANELIN project(s).", false, 100);
            QuanelinLogger.Info("[P4D-33676][Projects] Initial fetch complete. Count=" + state.Projects.Count + ".");
        }

        /// <summary>
        /// Opens the selected project. It loads the project's scenarios from the API when a session
        /// exists, or sample scenarios otherwise, then shows the scenarios page.
        /// </summary>
        private async System.Threading.Tasks.Task OpenSelectedProjectAsync()
        {
            // Refused while a filter refresh runs, so the selection is not taken from a list about
            // to be replaced.
            if (_projectFilterRefreshCts != null)
            {
                QuanelinLogger.Warn("Project filters are still loading. Please wait for the project list to refresh.");
                return;
            }

            // The project list stays enabled while busy, so a second open is refused here rather
            // than by BeginUiOperation throwing outside the handler's try.
            if (_activeOperationCts != null)
            {
                QuanelinLogger.Warn("Another QUANELIN operation is already running. Please wait or cancel it first.");
                return;
            }

            if (_projectList == null || _projectList.SelectedItem == null)
            {
                QuanelinLogger.Warn("Please select a QUANELIN project first.");
                return;
            }

            // A selected item of another type is ignored silently.
            QuanelinProjectDto selected = _projectList.SelectedItem as QuanelinProjectDto;
            if (selected == null)
            {
                return;
            }

            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Loading scenarios...", true);
            try
            {
                QuanelinRuntimeState state = QuanelinRuntimeState.Current;
                // The project becomes the state's selection before scenarios are fetched, so it
                // stays selected even if the fetch fails.
                state.SelectProject(selected);

                if (state.Auth != null)
                {
                    UpdateOperationStatus("Fetching scenarios for " + selected.Name + "...", true, 0);
                    QuanelinLogger.Info("Fetching scenarios for project: " + selected.Name + " (" + selected.Id + ")");

                    // Uses a fresh client from the state rather than the cached filter client. The
                    // token is not passed, so cancel is checked after the call.
                    List<Quanelin.Core.Models.Scenario> scenarios = await state.CreateApiClient().GetScenariosAsync(selected.Id);
                    cancellationToken.ThrowIfCancellationRequested();

                    state.SetScenariosFromCore(scenarios);
                    UpdateOperationStatus("Fetched " + state.Scenarios.Count + " scenario(s).", false, 100);
                    QuanelinLogger.Info("Fetched " + state.Scenarios.Count + " scenario(s).");
                }
                else
                {
                    // Without a session, sample scenarios stand in for the API result.
                    state.EnsureSampleScenarios(selected.Id);
                    QuanelinLogger.Info("Opened POC sample project: " + selected.Name);
                }

                // Last check before changing pages, so a cancel in either branch keeps the
                // projects page.
                cancellationToken.ThrowIfCancellationRequested();
                ShowScenariosView();
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("Scenario loading cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to open project / load scenarios.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Project Open Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EndUiOperation();
            }
        }

        /// <summary>
        /// Pushes the list's selection into the state and does nothing when nothing is selected. A
        /// non-scenario item reaches SelectScenario as null.
        /// </summary>
        private void SelectScenarioFromList()
        {
            if (_scenarioList == null || _scenarioList.SelectedItem == null)
            {
                return;
            }

            QuanelinScenarioDto selected = _scenarioList.SelectedItem as QuanelinScenarioDto;
            QuanelinRuntimeState.Current.SelectScenario(selected);
        }

        /// <summary>
        /// Loads the selected scenario's SITE model and lists its solved buildings. Scenario,
        /// session and SITE model id are checked in that order; a failing check logs a warning
        /// before any operation starts. Then access is evaluated, the SITE JSON is fetched and
        /// parsed, and the buildings page opens when at least one solved building exists.
        /// </summary>
        private async System.Threading.Tasks.Task AccessSelectedScenarioBuildingsAsync()
        {
            // Picks up the list selection first, including the default set when the page was
            // built.
            SelectScenarioFromList();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;

            if (string.IsNullOrWhiteSpace(state.SelectedScenarioId))
            {
                QuanelinLogger.Warn("Please select a scenario first.");
                return;
            }

            if (state.Auth == null)
            {
                QuanelinLogger.Warn("Access Building(s) requires an authenticated QUANELIN session.");
                return;
            }

            if (string.IsNullOrWhiteSpace(state.SelectedModelId))
            {
                QuanelinLogger.Warn("Selected scenario does not contain a SITE modelId.");
                return;
            }

            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Checking building access...", true);
            try
            {
                // Access is evaluated from the session. A denial shows the service's message and
                // returns through the finally, so the scenarios page stays.
                Quanelin.Core.Services.AccessBuildingConfigService accessConfigService = new Quanelin.Core.Services.AccessBuildingConfigService();
                Quanelin.Core.Models.AppConfig.AccessBuildingAuthorizationResult accessResult =
                    await accessConfigService.EvaluateAccessAsync(state.Auth);
                cancellationToken.ThrowIfCancellationRequested();

                QuanelinLogger.Info(
                    "[AccessBuilding] CanAccess=" + accessResult.CanAccess +
                    "; Reason=" + accessResult.Reason);

                if (!accessResult.CanAccess)
                {
                    MessageBox.Show(
                        this,
                        accessResult.DisabledMessage,
                        "QUANELIN Access Building(s)",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                UpdateOperationStatus("Fetching SITE model to list solved buildings...", true, 0);

                // Raw JSON is kept because building extraction below reads it alongside the parsed
                // model.
                string rawSiteJson = await state.CreateApiClient().GetModelRawJsonAsync(state.SelectedModelId);
                cancellationToken.ThrowIfCancellationRequested();

                UpdateOperationStatus("Parsing SITE model building proxies...", true, 0);
                // The parse receives the token, so a long parse can stop early.
                QuanelinModelDto siteModel = await QuanelinJsonModelLoader.LoadFromJsonAsync(rawSiteJson, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Project, scenario and model ids come from the current selection, since the
                // parsed model holds only what the JSON holds.
                siteModel.ModelId = state.SelectedModelId;
                siteModel.ProjectId = state.SelectedProjectId;
                siteModel.ProjectName = state.SelectedProjectName;
                siteModel.ScenarioId = state.SelectedScenarioId;
                siteModel.ScenarioName = state.SelectedScenarioName;
                siteModel.SourceKind = "api-site-model";

                List<QuanelinBuildingDto> buildings = QuanelinJsonModelLoader.ExtractSolvedBuildingsFromJson(
                    rawSiteJson,
                    siteModel,
                    state.SelectedModelId);

                // The SITE model is cached as CurrentSiteModel so building generation can reuse
                // its placement without another fetch.
                state.SetBuildings(buildings);
                state.CurrentSiteModel = siteModel;
                state.CurrentModel = siteModel;

                // With no solved buildings the user is told and stays on the scenarios page; the
                // list and models set above remain in the state.
                if (state.Buildings.Count == 0)
                {
                    QuanelinLogger.Warn("Access Building(s): no solved building proxy models were found in the selected SITE model.");
                    MessageBox.Show(
                        this,
                        "No solved building models were found for this scenario.\n\nThe Revit plugin only shows buildings where a SITE model contains building elements with proxy model information.",
                        "QUANELIN Access Building(s)",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                UpdateOperationStatus("Found " + state.Buildings.Count + " solved building(s).", false, 100);
                QuanelinLogger.Info("Access Building(s): found " + state.Buildings.Count + " solved building(s). Navigating to BuildingView.");
                ShowBuildingsView();
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("Access Building(s) cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Access Building(s) failed.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Access Building(s) Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EndUiOperation();
            }
        }

        /// <summary>
        /// Buildings page for the selected scenario. The four generation buttons call the same
        /// method with a mode string and a discipline filter.
        /// </summary>
        private void ShowBuildingsView()
        {
            _operationButtons.Clear();

            QuanelinRuntimeState state = QuanelinRuntimeState.Current;

            Grid page = CreateContentPage();

            StackPanel stack = new StackPanel();
            page.Children.Add(stack);

            string projectName = string.IsNullOrWhiteSpace(state.SelectedProjectName) ? "Project" : state.SelectedProjectName;
            string scenarioName = string.IsNullOrWhiteSpace(state.SelectedScenarioName) ? "Scenario" : state.SelectedScenarioName;
            stack.Children.Add(CreateHeading(projectName, 24, new Thickness(0, 0, 0, 5)));
            stack.Children.Add(CreateSubText(scenarioName, new Thickness(0, 0, 0, 6)));
            stack.Children.Add(CreateSubText("Select a building and import mode.", new Thickness(0, 0, 0, 12)));

            _buildingList = CreateBuildingListView();
            _buildingList.ItemsSource = state.Buildings;

            // Row 0 is preselected when at least one building exists.
            if (_buildingList.Items.Count > 0)
            {
                _buildingList.SelectedIndex = 0;
            }

            // Attached after the initial selection. The explicit SelectBuildingFromList call below
            // pushes that first selection into the state.
            _buildingList.SelectionChanged += (sender, args) =>
            {
                SelectBuildingFromList();
            };

            stack.Children.Add(_buildingList);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            Button backButton = CreatePrimaryButton("Return", 110, 40);
            backButton.Click += (sender, args) => ReturnToScenariosView();
            buttons.Children.Add(backButton);

            Button geometryButton = CreatePrimaryButton("Create Geometry", 176, 40);
            geometryButton.ToolTip = "Creates Rhino geometry for the selected solved building model.";
            geometryButton.Click += async (sender, args) => await GenerateSelectedBuildingModelAsync(
                "building-geometry",
                QuanelinGenerationDisciplineFilter.All,
                QuanelinMetadataMode.IdOnly);
            buttons.Children.Add(geometryButton);

            Button spatialButton = CreatePrimaryButton("Create Spatial", 150, 40);
            spatialButton.ToolTip = "Creates only QUANELIN spatial elements for the selected solved building model.";
            spatialButton.Click += async (sender, args) => await GenerateSelectedBuildingModelAsync(
                "building-spatial",
                QuanelinGenerationDisciplineFilter.Spatial,
                QuanelinMetadataMode.IdOnly);
            buttons.Children.Add(spatialButton);

            Button structuralButton = CreatePrimaryButton("Create Structural", 160, 40);
            structuralButton.ToolTip = "Creates only QUANELIN structural elements for the selected solved building model.";
            structuralButton.Click += async (sender, args) => await GenerateSelectedBuildingModelAsync(
                "building-structural",
                QuanelinGenerationDisciplineFilter.Structural,
                QuanelinMetadataMode.IdOnly);
            buttons.Children.Add(structuralButton);

            Button servicesButton = CreatePrimaryButton("Create Services", 150, 40);
            servicesButton.ToolTip = "Creates only QUANELIN services elements for the selected solved building model.";
            servicesButton.Click += async (sender, args) => await GenerateSelectedBuildingModelAsync(
                "building-services",
                QuanelinGenerationDisciplineFilter.Services,
                QuanelinMetadataMode.IdOnly);
            buttons.Children.Add(servicesButton);

            stack.Children.Add(buttons);
            // Makes the preselected row the state's building before the page is shown.
            SelectBuildingFromList();
            SetMainContent(page);
        }

        private ListView CreateBuildingListView()
        {
            ListView list = new ListView
            {
                Height = 374,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                SelectionMode = SelectionMode.Single
            };

            GridView view = new GridView();
            view.Columns.Add(CreateTextColumn("Building", "Name", 320));
            view.Columns.Add(CreateTextColumn("Solved ModelId", "SolvedModelId", 300));
            list.View = view;

            return list;
        }

        /// <summary>
        /// Pushes the building list's selection into the state; nothing happens without a
        /// selection.
        /// </summary>
        private void SelectBuildingFromList()
        {
            if (_buildingList == null || _buildingList.SelectedItem == null)
            {
                return;
            }

            QuanelinBuildingDto selected = _buildingList.SelectedItem as QuanelinBuildingDto;
            QuanelinRuntimeState.Current.SelectBuilding(selected);
        }

        /// <summary>
        /// Back to the scenarios page, refused while an operation runs. ShowScenariosView reselects
        /// the scenario still held in the state.
        /// </summary>
        private void ReturnToScenariosView()
        {
            try
            {
                if (_activeOperationCts != null)
                {
                    QuanelinLogger.Warn("Cannot return while a QUANELIN operation is still running. Please wait or cancel first.");
                    return;
                }

                _buildingList = null;
                ShowScenariosView();
                QuanelinLogger.Info("Returned to QUANELIN scenario view.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to return to QUANELIN scenario view.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Return Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fetches the selected solved building model, aligns it to the SITE placement and stamps
        /// ids. It then runs the Rhino generation command with the chosen discipline and metadata
        /// mode. A run Rhino accepts records an event and hides the window.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateSelectedBuildingModelAsync(
            string generationMode,
            QuanelinGenerationDisciplineFilter disciplineFilter,
            QuanelinMetadataMode metadataMode = QuanelinMetadataMode.IdOnly)
        {
            SelectBuildingFromList();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            // Looks up the building by the state's id, ignoring case. No match gives null, which
            // is handled inside the try.
            QuanelinBuildingDto building = state.Buildings.FirstOrDefault(
                b => string.Equals(b.BuildingId, state.SelectedBuildingId, StringComparison.OrdinalIgnoreCase));

            // The bracket opens before the null check, so every exit, including the early return,
            // passes through the finally that closes it.
            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Preparing QUANELIN building generation...", true);
            bool generationCompletedSuccessfully = false;
            try
            {
                if (building == null)
                {
                    QuanelinLogger.Warn("Please select a building first.");
                    return;
                }

                // A building without a solved model id ends in the error box rather than a
                // warning.
                if (string.IsNullOrWhiteSpace(building.SolvedModelId))
                {
                    throw new InvalidOperationException("Selected building does not have a solved model id.");
                }

                UpdateOperationStatus("Fetching selected solved building model...", true, 0);
                Quanelin.Core.Services.QuanelinApiClient client = state.CreateApiClient();
                string buildingRawJson = await client.GetModelRawJsonAsync(building.SolvedModelId);
                cancellationToken.ThrowIfCancellationRequested();

                UpdateOperationStatus("Parsing selected building model...", true, 0);
                QuanelinModelDto buildingModel = await QuanelinJsonModelLoader.LoadFromJsonAsync(buildingRawJson, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Reuses the SITE model cached by AccessSelectedScenarioBuildingsAsync. If it is
                // missing and a SITE model id exists, the model is fetched, stamped and cached
                // again.
                QuanelinModelDto siteModel = state.CurrentSiteModel;
                if (siteModel == null && !string.IsNullOrWhiteSpace(state.SelectedModelId))
                {
                    UpdateOperationStatus("Refreshing SITE model placement...", true, 0);
                    string siteRawJson = await client.GetModelRawJsonAsync(state.SelectedModelId);
                    cancellationToken.ThrowIfCancellationRequested();

                    siteModel = await QuanelinJsonModelLoader.LoadFromJsonAsync(siteRawJson, cancellationToken);
                    siteModel.ModelId = state.SelectedModelId;
                    siteModel.ProjectId = state.SelectedProjectId;
                    siteModel.ProjectName = state.SelectedProjectName;
                    siteModel.ScenarioId = state.SelectedScenarioId;
                    siteModel.ScenarioName = state.SelectedScenarioName;
                    siteModel.SourceKind = "api-site-model";
                    state.CurrentSiteModel = siteModel;
                    QuanelinLogger.Info("[ScenarioAlign][Rhino] Refreshed SITE model for building generation. ModelId=" + state.SelectedModelId);
                }

                // Placement order: the SITE scenario base placement first, then the building proxy
                // element's own placement with a warning. When neither exists, the model keeps its
                // own coordinates.
                if (siteModel != null && siteModel.HasScenarioBasePlacement)
                {
                    QuanelinJsonModelLoader.ApplyParentPlacement(buildingModel, siteModel.ScenarioBasePlacement);
                    QuanelinLogger.Info("[ScenarioAlign][Rhino] Applied SITE scenario base transform to solved building model: " + building.Name);
                }
                else if (building.SiteBuildingElement != null && building.SiteBuildingElement.HasPlacement)
                {
                    QuanelinJsonModelLoader.ApplyParentPlacement(buildingModel, building.SiteBuildingElement);
                    QuanelinLogger.Warn("[ScenarioAlign][Rhino] SITE scenario base transform was not available. Falling back to selected building proxy placement: " + building.Name);
                }

                // ModelId becomes the building's solved model id, and SourceKind carries the mode
                // string, such as "building-spatial".
                buildingModel.ProjectId = state.SelectedProjectId;
                buildingModel.ProjectName = state.SelectedProjectName;
                buildingModel.ScenarioId = state.SelectedScenarioId;
                buildingModel.ScenarioName = state.SelectedScenarioName;
                buildingModel.ModelId = building.SolvedModelId;
                buildingModel.SourceKind = generationMode;
                state.CurrentModel = buildingModel;

                UpdateOperationStatus("Generating " + FormatDisciplineForStatus(disciplineFilter) + " Rhino objects for building...", false, 0);

                // Settings are placed in the shared state before the Rhino command runs. The
                // finally clears ActiveGenerationOptions, so a later run does not see this token
                // or progress callback.
                state.RequestedGenerationDisciplineFilter = disciplineFilter;
                state.RequestedGenerationMetadataMode = metadataMode;
                // The token lets the run stop on Cancel, and Progress routes counts to
                // ReportGenerationProgress.
                state.ActiveGenerationOptions = new QuanelinGenerationOptions
                {
                    CancellationToken = cancellationToken,
                    ProgressInterval = 50,
                    PumpRhinoMessages = true,
                    DisciplineFilter = disciplineFilter,
                    MetadataMode = metadataMode,
                    Progress = ReportGenerationProgress
                };

                QuanelinLogger.Info(
                    "[P4D-32397] Requested building generation. Target=BUILDING; Discipline=" + disciplineFilter +
                    "; MetadataMode=" + metadataMode +
                    "; Building=" + building.Name +
                    "; SolvedModelId=" + building.SolvedModelId +
                    "; SiteModelId=" + state.SelectedModelId);

                // RunRhinoCommand also returns false when RunScript throws. Either way a rejected
                // command becomes an error.
                bool accepted = RunRhinoCommand("_QuanelinGenerateModel");
                // Checked before the acceptance result, so a cancel during the command is reported
                // as cancelled, not failed.
                cancellationToken.ThrowIfCancellationRequested();
                if (!accepted)
                {
                    throw new InvalidOperationException("Rhino did not accept the QUANELIN building generation command.");
                }

                // Recorded only after Rhino accepted the command. Import mode and trigger follow
                // the discipline, so Structural gives "create-structural" and
                // "BuildingView.CreateStructural".
                _scenarioEventService.TrackScenarioLoaded(
                    state.SelectedProjectId,
                    state.SelectedProjectName,
                    state.SelectedScenarioId,
                    state.SelectedScenarioName,
                    building.SolvedModelId,
                    GetBuildingEventImportMode(generationMode, disciplineFilter),
                    "building",
                    new Dictionary<string, object>
                    {
                        { "trigger", GetBuildingEventTrigger(disciplineFilter) },
                        { "discipline", disciplineFilter.ToString().ToLowerInvariant() },
                        { "metadataMode", metadataMode.ToString() },
                        { "siteModelId", state.SelectedModelId ?? string.Empty },
                        { "buildingId", building.BuildingId ?? string.Empty },
                        { "buildingName", building.Name ?? string.Empty }
                    });

                generationCompletedSuccessfully = true;
                UpdateOperationStatus("Rhino building generation completed.", false, 100);
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("QUANELIN building generation cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to load/generate selected QUANELIN building model.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Building Generation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before EndUiOperation, whatever the outcome.
                state.ActiveGenerationOptions = null;
                EndUiOperation();

                // The window hides only after the bracket is closed and only on success, so errors
                // and cancels leave it visible.
                if (generationCompletedSuccessfully)
                {
                    HideAfterSuccessfulGeneration();
                }
            }
        }

        /// <summary>
        /// Generates the selected scenario's SITE model. With a session the model is fetched and
        /// stamped; without one a cached SITE model or any current model is used. Command, event
        /// and hide then follow the same steps as building generation.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateSelectedScenarioModelAsync(
            QuanelinGenerationDisciplineFilter disciplineFilter,
            QuanelinMetadataMode metadataMode)
        {
            SelectScenarioFromList();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Preparing QUANELIN model generation...", true);
            bool generationCompletedSuccessfully = false;
            try
            {
                // The model comes from one of three sources, in order: the API when a session
                // exists, the cached SITE model, or whatever CurrentModel holds. When even that is
                // null, only a warning is logged and the command still runs.
                if (state.Auth != null)
                {
                    // With a session but no SITE model id, this returns through the finally
                    // without running anything.
                    if (string.IsNullOrWhiteSpace(state.SelectedModelId))
                    {
                        QuanelinLogger.Warn("Selected scenario does not contain a modelId. Please choose another scenario or use a developer/import build for local JSON testing.");
                        return;
                    }

                    UpdateOperationStatus("Fetching selected scenario model...", true, 0);
                    string rawJson = await state.CreateApiClient().GetModelRawJsonAsync(state.SelectedModelId);
                    cancellationToken.ThrowIfCancellationRequested();

                    UpdateOperationStatus("Parsing scenario/SITE model JSON...", true, 0);
                    QuanelinModelDto model = await QuanelinJsonModelLoader.LoadFromJsonAsync(rawJson, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // Stamped from the selection as in the building path; SourceKind marks it as
                    // the API SITE model.
                    model.ProjectId = state.SelectedProjectId;
                    model.ProjectName = state.SelectedProjectName;
                    model.ScenarioId = state.SelectedScenarioId;
                    model.ScenarioName = state.SelectedScenarioName;
                    model.ModelId = state.SelectedModelId;
                    model.SourceKind = "api-site-model";

                    // Becomes both the cached SITE model and the model to generate.
                    state.CurrentSiteModel = model;
                    state.CurrentModel = model;
                    QuanelinLogger.Info("[P4D-32397] Loaded SITE-only scenario model. Target=SITE; SiteModelId=" + state.SelectedModelId + "; SiteElements=" + model.Elements.Count + "; SolvedBuildingExpansion=false.");
                }
                else if (state.CurrentSiteModel != null)
                {
                    state.CurrentModel = state.CurrentSiteModel;
                    QuanelinLogger.Info("[P4D-32397] Local scenario generation restored cached SITE model. Target=SITE; SolvedBuildingExpansion=false.");
                }
                else if (state.CurrentModel == null)
                {
                    QuanelinLogger.Warn("No API session/SITE model loaded. Using the local sample model for Rhino POC generation.");
                }

                UpdateOperationStatus("Generating " + FormatDisciplineForStatus(disciplineFilter) + " Rhino objects...", false, 0);

                state.RequestedGenerationDisciplineFilter = disciplineFilter;
                state.RequestedGenerationMetadataMode = metadataMode;
                state.ActiveGenerationOptions = new QuanelinGenerationOptions
                {
                    CancellationToken = cancellationToken,
                    ProgressInterval = 50,
                    PumpRhinoMessages = true,
                    DisciplineFilter = disciplineFilter,
                    MetadataMode = metadataMode,
                    Progress = ReportGenerationProgress
                };

                QuanelinLogger.Info(
                    "[P4D-32397] Requested scenario generation. Target=SITE; Discipline=" + disciplineFilter +
                    "; MetadataMode=" + metadataMode +
                    "; SiteModelId=" + state.SelectedModelId +
                    "; SourceKind=" + (state.CurrentModel == null ? null : state.CurrentModel.SourceKind));

                bool accepted = RunRhinoCommand("_QuanelinGenerateModel");
                cancellationToken.ThrowIfCancellationRequested();
                if (!accepted)
                {
                    throw new InvalidOperationException("Rhino did not accept the QUANELIN model generation command.");
                }

                // Import mode is "create-geometry-plus" for MapperConfigExtended and
                // "create-geometry" otherwise. The event's model id is the SITE model id.
                _scenarioEventService.TrackScenarioLoaded(
                    state.SelectedProjectId,
                    state.SelectedProjectName,
                    state.SelectedScenarioId,
                    state.SelectedScenarioName,
                    state.SelectedModelId,
                    metadataMode == QuanelinMetadataMode.MapperConfigExtended ? "create-geometry-plus" : "create-geometry",
                    "site",
                    new Dictionary<string, object>
                    {
                        { "trigger", metadataMode == QuanelinMetadataMode.MapperConfigExtended ? "ScenarioView.CreateGeometryPlus" : "ScenarioView.CreateGeometry" },
                        { "discipline", disciplineFilter.ToString().ToLowerInvariant() },
                        { "metadataMode", metadataMode.ToString() },
                        { "siteModelId", state.SelectedModelId ?? string.Empty }
                    });

                generationCompletedSuccessfully = true;
                UpdateOperationStatus("Rhino generation completed.", false, 100);
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("QUANELIN model generation cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to load/generate selected QUANELIN scenario model.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Model Generation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                state.ActiveGenerationOptions = null;
                EndUiOperation();

                if (generationCompletedSuccessfully)
                {
                    HideAfterSuccessfulGeneration();
                }
            }
        }

        /// <summary>
        /// Replaces CurrentModel with the built-in sample and reports its element count; it does
        /// not run generation.
        /// </summary>
        private void LoadSampleModelDirect()
        {
            try
            {
                QuanelinModelDto model = QuanelinSampleModelFactory.CreateSampleModel();
                QuanelinRuntimeState.Current.CurrentModel = model;

                QuanelinLogger.Info("Loaded sample QUANELIN model. Elements=" + model.Elements.Count);
                UpdateOperationStatus("Loaded sample QUANELIN model. Elements=" + model.Elements.Count, false, 100);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to load sample QUANELIN model.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN Sample Model Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a local JSON file and makes it the current model; it does not run
        /// generation.
        /// </summary>
        private async System.Threading.Tasks.Task LoadModelJsonFromDialogAsync()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select QUANELIN model JSON",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                Multiselect = false
            };

            // The dialog runs before the operation bracket, so dismissing it starts no operation.
            bool? result = dialog.ShowDialog(this);
            if (result != true)
            {
                QuanelinLogger.Info("JSON import cancelled.");
                return;
            }

            System.Threading.CancellationToken cancellationToken = BeginUiOperation("Loading local QUANELIN JSON...", true);
            try
            {
                UpdateOperationStatus("Parsing local model JSON...", true, 0);
                QuanelinModelDto model = await QuanelinJsonModelLoader.LoadFromFileAsync(dialog.FileName, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Only CurrentModel changes; CurrentSiteModel and the selections are kept.
                QuanelinRuntimeState.Current.CurrentModel = model;

                QuanelinLogger.Info("Loaded JSON model: " + dialog.FileName);
                QuanelinLogger.Info("Model parsed successfully. Elements=" + model.Elements.Count);
                UpdateOperationStatus("Loaded local JSON model. Elements=" + model.Elements.Count, false, 100);
                RefreshStatus();
            }
            catch (OperationCanceledException)
            {
                QuanelinLogger.Warn("Local JSON loading cancelled.");
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to load QUANELIN JSON model.", ex);
                MessageBox.Show(this, ex.Message, "QUANELIN JSON Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EndUiOperation();
            }
        }

        /// <summary>
        /// Logs the action with the selected scenario name, or "no scenario selected"; it does
        /// nothing else.
        /// </summary>
        private void LogScenarioAction(string actionName)
        {
            SelectScenarioFromList();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;

            string scenarioName = string.IsNullOrWhiteSpace(state.SelectedScenarioName) ? "no scenario selected" : state.SelectedScenarioName;
            QuanelinLogger.Info(actionName + " selected for " + scenarioName + ". This is a Rhino POC placeholder until real API/model generation is connected.");
        }

        /// <summary>
        /// Runs a Rhino command script without echo and returns Rhino's result. An exception is
        /// logged and reported as false.
        /// </summary>
        private bool RunRhinoCommand(string command)
        {
            try
            {
                bool ok = Rhino.RhinoApp.RunScript(command, false);
                // Refreshes the status block after the command, since it may have changed the
                // current model.
                RefreshStatus();
                return ok;
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to run Rhino command from QUANELIN WPF UI.", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens a link through the shell. A blank url logs a warning, and a failure is logged and
        /// shown in a warning box.
        /// </summary>
        private void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                QuanelinLogger.Warn("No URL is configured for this link yet.");
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the URL with the default handler instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                QuanelinLogger.Info("Opened external QUANELIN link: " + url);
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to open external QUANELIN link: " + url, ex);
                MessageBox.Show(this, "Could not open link: " + url + Environment.NewLine + ex.Message, "QUANELIN Link", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Hides rather than closes, so the instance and its page survive for the next
        /// ShowQuanelinWindow.
        /// </summary>
        private void HideAfterSuccessfulGeneration()
        {
            try
            {
                QuanelinLogger.Info("QUANELIN generation completed. Closing QUANELIN popup and returning focus to Rhino.");
                // Queued so the hide runs after the current handler finishes.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    Hide();
                }));
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Generation completed, but QUANELIN popup could not be hidden: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the single operation bracket. It creates the cancellation source, marks whether
        /// Cancel is allowed, disables buttons and returns the token. A second call while one is
        /// open logs a warning and throws InvalidOperationException.
        /// </summary>
        private System.Threading.CancellationToken BeginUiOperation(string message, bool cancellable)
        {
            if (_activeOperationCts != null)
            {
                QuanelinLogger.Warn("Another QUANELIN operation is already running. Please wait or cancel it first.");
                throw new InvalidOperationException("Another QUANELIN operation is already running.");
            }

            _activeOperationCts = new System.Threading.CancellationTokenSource();
            _activeOperationCancellable = cancellable;
            SetUiBusy(true, message, cancellable);
            return _activeOperationCts.Token;
        }

        /// <summary>
        /// Closes the bracket. The field is cleared before the source is disposed, so
        /// CancelActiveOperation never reaches a disposed source; the UI then returns to Ready.
        /// </summary>
        private void EndUiOperation()
        {
            System.Threading.CancellationTokenSource oldCts = _activeOperationCts;
            _activeOperationCts = null;
            _activeOperationCancellable = false;

            if (oldCts != null)
            {
                oldCts.Dispose();
            }

            // Re-enables the registered buttons and filter controls and hides Cancel and the
            // progress bar.
            SetUiBusy(false, "Ready", false);
            RefreshStatus();
        }

        /// <summary>
        /// Signals cancellation when an operation is open and cancellable, and is ignored
        /// otherwise. Running code notices at its next token check.
        /// </summary>
        private void CancelActiveOperation()
        {
            if (_activeOperationCts == null || !_activeOperationCancellable)
            {
                return;
            }

            QuanelinLogger.Warn("Cancellation requested. Waiting for the current safe checkpoint...");
            // A null percent keeps the bar's current value while it switches to indeterminate.
            UpdateOperationStatus("Cancelling...", true, null);
            _activeOperationCts.Cancel();
        }

        /// <summary>
        /// Maps a building generation to the event's import mode. Spatial, Structural and Services
        /// map to fixed names. Otherwise "building-geometry" in any case gives "create-geometry",
        /// another mode string is used as is, and null gives "create-geometry".
        /// </summary>
        private static string GetBuildingEventImportMode(string generationMode, QuanelinGenerationDisciplineFilter disciplineFilter)
        {
            switch (disciplineFilter)
            {
                case QuanelinGenerationDisciplineFilter.Spatial: return "create-spatial";
                case QuanelinGenerationDisciplineFilter.Structural: return "create-structural";
                case QuanelinGenerationDisciplineFilter.Services: return "create-services";
                default: return string.Equals(generationMode, "building-geometry", StringComparison.OrdinalIgnoreCase) ? "create-geometry" : (generationMode ?? "create-geometry");
            }
        }

        /// <summary>
        /// Event trigger per discipline; any value other than the three named disciplines counts as
        /// the geometry button.
        /// </summary>
        private static string GetBuildingEventTrigger(QuanelinGenerationDisciplineFilter disciplineFilter)
        {
            switch (disciplineFilter)
            {
                case QuanelinGenerationDisciplineFilter.Spatial: return "BuildingView.CreateSpatial";
                case QuanelinGenerationDisciplineFilter.Structural: return "BuildingView.CreateStructural";
                case QuanelinGenerationDisciplineFilter.Services: return "BuildingView.CreateServices";
                default: return "BuildingView.CreateGeometry";
            }
        }

        /// <summary>
        /// Lower-case discipline word for status text; All and any other value give "all".
        /// </summary>
        private static string FormatDisciplineForStatus(QuanelinGenerationDisciplineFilter disciplineFilter)
        {
            switch (disciplineFilter)
            {
                case QuanelinGenerationDisciplineFilter.Spatial: return "spatial";
                case QuanelinGenerationDisciplineFilter.Structural: return "structural";
                case QuanelinGenerationDisciplineFilter.Services: return "services";
                default: return "all";
            }
        }

        /// <summary>
        /// Progress callback for generation; a null report is ignored. On the UI thread the update
        /// runs at once, and from another thread it is queued with BeginInvoke. Processed 120,
        /// Total 400, Created 110, Skipped 10 and element "Slab" give "Generating Rhino objects
        /// 120/400 | Created=110 | Skipped=10 | Slab".
        /// </summary>
        private void ReportGenerationProgress(QuanelinGenerationProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            Action updateAction = delegate
            {
                // Element names longer than 42 characters are cut to 39 plus "...".
                string current = string.IsNullOrWhiteSpace(progress.CurrentElementName)
                    ? string.Empty
                    : " | " + Truncate(progress.CurrentElementName, 42);

                // A determinate bar; UpdateOperationStatus clamps the percent to 0 to 100.
                UpdateOperationStatus(
                    "Generating Rhino objects " +
                    progress.Processed + "/" + progress.Total +
                    " | Created=" + progress.Created +
                    " | Skipped=" + progress.Skipped +
                    current,
                    false,
                    progress.Percent);
            };

            if (Dispatcher.CheckAccess())
            {
                updateAction();
            }
            else
            {
                Dispatcher.BeginInvoke(updateAction);
            }
        }

        /// <summary>
        /// Shorthand for a busy or idle state without a Cancel button.
        /// </summary>
        private void SetUiBusy(bool busy, string message)
        {
            SetUiBusy(busy, message, false);
        }

        /// <summary>
        /// Applies busy or idle state to the whole window: cursor, registered buttons, filter
        /// controls, Cancel button, progress bar and status text.
        /// </summary>
        private void SetUiBusy(bool busy, string message, bool cancellable)
        {
            Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;

            // Iterates a copy of the list.
            foreach (Button button in _operationButtons.ToArray())
            {
                if (button != null)
                {
                    button.IsEnabled = !busy;
                }
            }

            // The filter controls are not registered buttons, so they are toggled here separately.
            if (_projectTypologyComboBox != null)
            {
                _projectTypologyComboBox.IsEnabled = !busy;
            }

            if (_projectStatusFilterButton != null)
            {
                _projectStatusFilterButton.IsEnabled = !busy;
            }

            if (_cancelOperationButton != null)
            {
                // Cancel is visible and enabled only for a busy, cancellable operation.
                _cancelOperationButton.Visibility = busy && cancellable ? Visibility.Visible : Visibility.Collapsed;
                _cancelOperationButton.IsEnabled = busy && cancellable;
            }

            if (_operationProgressBar != null)
            {
                _operationProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                // Busy starts indeterminate; idle resets the value to 0.
                _operationProgressBar.IsIndeterminate = busy;
                if (!busy)
                {
                    _operationProgressBar.Value = 0;
                }
            }

            // A blank message falls back to "Working..." or "Ready". Busy passes a null percent so
            // the value stays; idle passes 0.
            UpdateOperationStatus(string.IsNullOrWhiteSpace(message) ? (busy ? "Working..." : "Ready") : message, busy, busy ? (int?)null : 0);
        }

        /// <summary>
        /// Sets the status text and bar mode and clamps a percent to 0 to 100, so 130 becomes 100
        /// and -5 becomes 0. It logs every message except a blank one or "Ready". A null percent
        /// leaves the bar value unchanged.
        /// </summary>
        private void UpdateOperationStatus(string message, bool indeterminate, int? progressPercent)
        {
            if (_operationStatusText != null)
            {
                _operationStatusText.Text = string.IsNullOrWhiteSpace(message) ? "Ready" : message;
            }

            if (_operationProgressBar != null)
            {
                _operationProgressBar.IsIndeterminate = indeterminate;
                if (progressPercent.HasValue)
                {
                    _operationProgressBar.Value = Math.Max(0, Math.Min(100, progressPercent.Value));
                }
            }

            // Logged messages come back through OnQuanelinMessageLogged, so status updates appear
            // in the log box too.
            if (!string.IsNullOrWhiteSpace(message) && message != "Ready")
            {
                QuanelinLogger.Info(message);
            }
        }

        /// <summary>
        /// Shortens text to maxLength characters, ending in "..." when there is room: ("abcdefgh",
        /// 6) gives "abc..." and ("abcdefgh", 3) gives "abc". Null, empty or short input comes back
        /// unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            if (maxLength <= 3)
            {
                return value.Substring(0, maxLength);
            }

            return value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Flips the log panel between shown and collapsed.
        /// </summary>
        private void ToggleLogs()
        {
            _logPanel.Visibility = _logPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Logger callback that may arrive on any thread. Queued onto the dispatcher, it appends
        /// the line, scrolls to the end and refreshes the status.
        /// </summary>
        private void OnQuanelinMessageLogged(string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _logBox.AppendText(message + Environment.NewLine);
                _logBox.ScrollToEnd();
                RefreshStatus();
            }));
        }

        /// <summary>
        /// Writes the session status and the model's element count into _statusText when it exists,
        /// and does nothing otherwise.
        /// </summary>
        private void RefreshStatus()
        {
            if (_statusText != null)
            {
                QuanelinRuntimeState state = QuanelinRuntimeState.Current;
                string modelStatus = state.CurrentModel == null
                    ? "No model loaded"
                    : "Model loaded: " + state.CurrentModel.Elements.Count + " element(s)";

                _statusText.Text = state.StatusText + Environment.NewLine + modelStatus;
            }
        }
    }
}

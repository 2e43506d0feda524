/*
 * Provides a WinForms user control that creates and extracts archives. The user lists files and
 * folders, picks an output format, a compression preset and an optional password, then starts a
 * create or extract run. Both actions go through RunOperationAsync, which switches the busy state,
 * owns the cancellation token source and turns progress reports into percentage, throughput and
 * remaining-time text. ArchiveFormatInfo supplies each format's display name, extension, dialog
 * filters and capability checks, and the choice between ArchiveService and StandardArchiveService
 * decides which engine does the work.
 */
using System.ComponentModel;
using System.Diagnostics;
using ZalviLin.Core;

namespace ZalviLin;

public sealed class ZalviLinControl : UserControl
{
    public string VersionText => "0.7.1";

    /// <summary>
    /// Shared dark palette. The group boxes, fields and buttons below read these colors, so
    /// changing one recolors every control that uses it.
    /// </summary>
    private static readonly Color UiBackground = Color.FromArgb(9, 20, 34);
    private static readonly Color UiSurface = Color.FromArgb(14, 30, 48);
    private static readonly Color UiField = Color.FromArgb(8, 18, 31);
    private static readonly Color UiBorder = Color.FromArgb(36, 64, 87);
    private static readonly Color UiAccent = Color.FromArgb(49, 168, 222);
    private static readonly Color UiAccentHover = Color.FromArgb(69, 183, 231);
    private static readonly Color UiText = Color.FromArgb(240, 246, 251);
    private static readonly Color UiMuted = Color.FromArgb(157, 179, 199);
    /// <summary>
    /// The two engines. ArchiveService handles only the Pelletix Hybrid format, and
    /// StandardArchiveService handles every other format, for both creation and extraction.
    /// </summary>
    private readonly ArchiveService _archiveService = new();
    private readonly StandardArchiveService _standardArchiveService = new();
    /// <summary>
    /// Holds the full paths queued for compression. Entries are plain strings, and
    /// CreateArchiveAsync casts them back to string.
    /// </summary>
    private readonly ListBox _inputs = new();
    private readonly TextBox _archivePath = new();
    private readonly ComboBox _format = new();
    private readonly ComboBox _preset = new();
    private readonly CheckBox _usePassword = new();
    private readonly TextBox _password = new();
    private readonly ProgressBar _progress = new();
    private readonly Label _progressInfo = new();
    private readonly Label _status = new();
    private readonly TextBox _log = new();
    private readonly Button _createButton = new();
    private readonly Button _extractButton = new();
    private readonly Button _cancelButton = new();
    /// <summary>
    /// Non-null only while RunOperationAsync is running, so UpdateFormatUi reads it as the busy
    /// flag. The Cancel button signals it, and the finally block disposes it and resets it to null.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Owned by this control and released in Dispose, because LoadEmbeddedImage returns a fresh
    /// bitmap each time it is called.
    /// </summary>
    private Image? _logoImage;
    /// <summary>
    /// Archive path passed in at construction, for example from the command line. It is extracted
    /// automatically once the control has loaded.
    /// </summary>
    private readonly string? _startupArchive;

    public ZalviLinControl(string? startupArchive = null)
    {
        _startupArchive = startupArchive;
        MinimumSize = new Size(0, 0);
        Font = new Font("Segoe UI", 10F);
        BackColor = UiBackground;
        ForeColor = UiText;
        // DPI auto-scaling applies to the absolute pixel sizes used by the table layouts below.
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        BuildInterface();
        // Extraction waits for the Load event so that the folder dialog and message boxes open
        // with a live parent control. A missing or blank path is ignored silently here, whereas
        // ExtractArchiveAsync shows a warning for a path that does not exist.
        Load += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_startupArchive) && File.Exists(_startupArchive))
                await ExtractArchiveAsync(_startupArchive);
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Only the logo bitmap needs explicit disposal here. Child controls are disposed by the
        // base class.
        if (disposing) _logoImage?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the whole layout in code as one column of five rows: header, input list, creation
    /// settings, action and progress row, and log. The first four rows have fixed heights (82, 188,
    /// 198 and 88), and the log row takes all remaining height.
    /// </summary>
    private void BuildInterface()
    {
        // Layout is suspended while dozens of controls are added, then resumed once at the end
        // with a forced layout pass.
        SuspendLayout();

        var pageLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 10, 16, 12),
            ColumnCount = 1,
            RowCount = 5,
            BackColor = UiBackground,
            Margin = new Padding(0)
        };
        pageLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 188F));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 198F));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(pageLayout);

        // Header.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent
        };
        // The fixed 78-pixel column holds the logo, and the title stack fills the rest of the
        // width.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // A missing resource yields null, and the PictureBox then simply shows nothing.
        _logoImage = LoadEmbeddedImage("ZalviLin.Resources.ZalviLinLogo.png");
        var logo = new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = _logoImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 2, 12, 4),
            BackColor = Color.Transparent,
            Tag = "TransparentBrandLogo",
            AccessibleName = "Logo ZalviLin"
        };
        header.Controls.Add(logo, 0, 0);

        var titleStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent
        };
        // Splits the title area so the large product name takes 62 % of the height and the format
        // subtitle takes the remaining 38 %.
        titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
        titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
        titleStack.Controls.Add(new Label
        {
            Text = "ZalviLin",
            Font = new Font("Segoe UI Semibold", 23F, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            AutoEllipsis = true,
            Margin = new Padding(0),
            ForeColor = UiText
        }, 0, 0);
        titleStack.Controls.Add(new Label
        {
            Text = "Moteurs intégrés • aucun WinRAR ni 7-Zip à installer • ALZCX / ZIP / 7Z / TAR / GZ / BZ2 / LZ / ZST",
            Font = new Font("Segoe UI", 9.5F),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true,
            Margin = new Padding(2, 1, 0, 0),
            ForeColor = UiMuted
        }, 0, 1);
        header.Controls.Add(titleStack, 1, 0);
        pageLayout.Controls.Add(header, 0, 0);

        // Inputs.
        var inputGroup = CreateGroup("Fichiers et dossiers à compresser");
        var inputLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiSurface,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(10, 8, 10, 10),
            Margin = new Padding(0)
        };
        inputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The fixed 166-pixel column holds the four stacked buttons, and the list takes the
        // remaining width.
        inputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166F));
        inputLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _inputs.Dock = DockStyle.Fill;
        _inputs.HorizontalScrollbar = true;
        _inputs.IntegralHeight = false;
        _inputs.BorderStyle = BorderStyle.FixedSingle;
        _inputs.BackColor = UiField;
        _inputs.ForeColor = UiText;
        _inputs.Margin = new Padding(0, 0, 8, 0);
        inputLayout.Controls.Add(_inputs, 0, 0);

        var inputButtons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiSurface,
            ColumnCount = 1,
            RowCount = 4,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        inputButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Four equal 25 % rows, so the Add files, Add folder, Remove and Clear buttons share the
        // height evenly.
        for (var i = 0; i < 4; i++) inputButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        inputButtons.Controls.Add(CreateButton("Ajouter fichiers", (_, _) => AddFiles(), 145, true), 0, 0);
        inputButtons.Controls.Add(CreateButton("Ajouter dossier", (_, _) => AddFolder(), 145, true), 0, 1);
        inputButtons.Controls.Add(CreateButton("Retirer", (_, _) => RemoveSelected(), 145, true), 0, 2);
        inputButtons.Controls.Add(CreateButton("Vider", (_, _) => _inputs.Items.Clear(), 145, true), 0, 3);
        inputLayout.Controls.Add(inputButtons, 1, 0);
        inputGroup.Controls.Add(inputLayout);
        pageLayout.Controls.Add(inputGroup, 0, 1);

        // Settings.
        var settingsGroup = CreateGroup("Paramètres de création");
        var settingsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiSurface,
            Padding = new Padding(12, 8, 12, 8),
            ColumnCount = 5,
            RowCount = 4,
            Margin = new Padding(0)
        };
        // Five columns: label, field, password checkbox, password box and a fixed 122-pixel Browse
        // column. The archive path spans columns 1 to 3, so the Browse button stays in column 4.
        settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330F));
        settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205F));
        settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122F));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        settingsLayout.Controls.Add(CreateFieldLabel("Archive :"), 0, 0);
        _archivePath.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _archivePath.BackColor = UiField;
        _archivePath.ForeColor = UiText;
        _archivePath.BorderStyle = BorderStyle.FixedSingle;
        _archivePath.Margin = new Padding(4, 4, 8, 4);
        settingsLayout.Controls.Add(_archivePath, 1, 0);
        settingsLayout.SetColumnSpan(_archivePath, 3);
        var browseArchive = CreateButton("Parcourir…", (_, _) => ChooseArchiveOutput(), 112);
        browseArchive.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        browseArchive.Margin = new Padding(0, 2, 0, 2);
        settingsLayout.Controls.Add(browseArchive, 4, 0);

        settingsLayout.Controls.Add(CreateFieldLabel("Format :"), 0, 1);
        _format.DropDownStyle = ComboBoxStyle.DropDownList;
        _format.FlatStyle = FlatStyle.Flat;
        _format.BackColor = UiField;
        _format.ForeColor = UiText;
        // Items are added in Enum.GetValues order, which is the order GetSelectedFormat relies on
        // when it casts the selected index back to a format.
        foreach (var format in Enum.GetValues<ArchiveOutputFormat>())
            _format.Items.Add(ArchiveFormatInfo.GetDisplayName(format));
        _format.SelectedIndex = 0;
        _format.Anchor = AnchorStyles.Left;
        _format.Width = 520;
        _format.DropDownWidth = 680;
        _format.MaxDropDownItems = 28;
        _format.IntegralHeight = false;
        _format.DropDownHeight = 560;
        _format.Margin = new Padding(4);
        // Changing the format refreshes button states, rewrites the archive path's extension and
        // updates the status line with the engine name.
        _format.SelectedIndexChanged += (_, _) => UpdateFormatUi();
        settingsLayout.Controls.Add(_format, 1, 1);
        settingsLayout.SetColumnSpan(_format, 2);

        settingsLayout.Controls.Add(CreateFieldLabel("Compression :"), 0, 2);
        _preset.DropDownStyle = ComboBoxStyle.DropDownList;
        _preset.FlatStyle = FlatStyle.Flat;
        _preset.BackColor = UiField;
        _preset.ForeColor = UiText;
        // The preset index is mapped to a CompressionPreset in CreateArchiveAsync, so the order of
        // these four entries must match that switch.
        _preset.Items.AddRange(["Très rapide (100 Go+)", "Rapide", "Équilibrée", "Maximum / objectif 50 % si possible"]);
        _preset.SelectedIndex = 0;
        _preset.Anchor = AnchorStyles.Left;
        _preset.Width = 320;
        _preset.Margin = new Padding(4, 4, 6, 4);
        settingsLayout.Controls.Add(_preset, 1, 2);

        _usePassword.Text = "Mot de passe (création / extraction)";
        _usePassword.AutoSize = true;
        _usePassword.ForeColor = UiText;
        _usePassword.BackColor = UiSurface;
        _usePassword.Anchor = AnchorStyles.Left;
        _usePassword.Margin = new Padding(0, 5, 4, 4);
        // Unchecking clears the password so that a hidden value is never sent later.
        // UpdateFormatUi runs again because the engine name it shows depends on whether a password
        // is used.
        _usePassword.CheckedChanged += (_, _) =>
        {
            _password.Enabled = _usePassword.Checked;
            if (!_usePassword.Checked) _password.Clear();
            UpdateFormatUi();
        };
        settingsLayout.Controls.Add(_usePassword, 2, 2);
        _password.UseSystemPasswordChar = true;
        _password.Enabled = false;
        _password.BackColor = UiField;
        _password.ForeColor = UiText;
        _password.BorderStyle = BorderStyle.FixedSingle;
        _password.Anchor = AnchorStyles.Left;
        _password.Width = 300;
        _password.Height = 28;
        _password.Margin = new Padding(4);
        _password.PlaceholderText = "Mot de passe (8 caractères minimum)";
        settingsLayout.Controls.Add(_password, 3, 2);
        var passwordHint = new Label
        {
            Text = "Version autonome : création et extraction intégrées. Le mot de passe peut aussi être utilisé pour extraire les archives ZIP, 7Z ou RAR chiffrées.",
            ForeColor = UiMuted,
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 2, 4, 0),
            Padding = new Padding(0, 2, 0, 0)
        };
        settingsLayout.Controls.Add(passwordHint, 0, 3);
        settingsLayout.SetColumnSpan(passwordHint, 5);

        settingsGroup.Controls.Add(settingsLayout);
        pageLayout.Controls.Add(settingsGroup, 0, 2);
        // Called once here so that the status line and button states match the default format
        // before the first user action.
        UpdateFormatUi();

        // Action row.
        var actionPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
            Padding = new Padding(0, 5, 0, 5),
            Margin = new Padding(0),
            BackColor = UiBackground
        };
        // Three auto-sized columns hold the Create, Extract and Cancel buttons, and the last
        // column absorbs the spare width. The progress panel in row 1 spans all four columns.
        actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        actionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        ConfigurePrimaryButton(_createButton, "Créer l’archive", 150);
        _createButton.Click += async (_, _) => await CreateArchiveAsync();
        actionPanel.Controls.Add(_createButton, 0, 0);
        ConfigurePrimaryButton(_extractButton, "Extraire une archive", 180);
        _extractButton.Click += async (_, _) => await ExtractArchiveAsync();
        actionPanel.Controls.Add(_extractButton, 1, 0);

        _cancelButton.Text = "Annuler";
        _cancelButton.AutoSize = false;
        _cancelButton.Size = new Size(100, 40);
        _cancelButton.Margin = new Padding(4, 1, 10, 3);
        _cancelButton.Enabled = false;
        _cancelButton.FlatStyle = FlatStyle.Flat;
        _cancelButton.FlatAppearance.BorderSize = 1;
        _cancelButton.FlatAppearance.BorderColor = UiBorder;
        _cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 45, 68);
        _cancelButton.BackColor = UiField;
        _cancelButton.ForeColor = UiMuted;
        _cancelButton.Cursor = Cursors.Hand;
        // Only signals the token source. The running operation observes the token and throws
        // OperationCanceledException, which RunOperationAsync turns into the "cancelled" state.
        _cancelButton.Click += (_, _) => _operationCancellation?.Cancel();
        actionPanel.Controls.Add(_cancelButton, 2, 0);

        var progressPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 3, 0, 0),
            Padding = new Padding(0)
        };
        progressPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Fixed 390-pixel column for the progress text (percentage, throughput and remaining
        // time), so the bar width varies while the text does not.
        progressPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390));
        _progress.Minimum = 0;
        _progress.Maximum = 100;
        _progress.Value = 0;
        _progress.Dock = DockStyle.Fill;
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Margin = new Padding(0, 1, 10, 1);
        progressPanel.Controls.Add(_progress, 0, 0);
        _progressInfo.Text = "0 % • En attente";
        _progressInfo.Dock = DockStyle.Fill;
        _progressInfo.TextAlign = ContentAlignment.MiddleLeft;
        _progressInfo.AutoEllipsis = true;
        _progressInfo.Margin = new Padding(4, 0, 0, 0);
        _progressInfo.Font = new Font("Segoe UI Semibold", 9.5F);
        _progressInfo.ForeColor = UiAccent;
        progressPanel.Controls.Add(_progressInfo, 1, 0);
        actionPanel.SetColumnSpan(progressPanel, 4);
        actionPanel.Controls.Add(progressPanel, 0, 1);
        pageLayout.Controls.Add(actionPanel, 0, 3);

        // Result.
        var logGroup = CreateGroup("État et résultats");
        var logLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiSurface,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12, 8, 12, 10),
            Margin = new Padding(0)
        };
        logLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _status.Text = "Prêt.";
        _status.ForeColor = UiText;
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoEllipsis = true;
        _status.Margin = new Padding(0);
        logLayout.Controls.Add(_status, 0, 0);
        _log.Dock = DockStyle.Fill;
        _log.Multiline = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.ReadOnly = true;
        _log.BackColor = UiField;
        _log.ForeColor = UiText;
        _log.Font = new Font("Consolas", 9.5F);
        _log.BorderStyle = BorderStyle.FixedSingle;
        _log.Margin = new Padding(0);
        logLayout.Controls.Add(_log, 0, 1);
        logGroup.Controls.Add(logLayout);
        pageLayout.Controls.Add(logGroup, 0, 4);

        ResumeLayout(true);
    }
    /// <summary>
    /// Validates the request in order: at least one input, a format that can be created, an output
    /// path (asking for one if it is empty), then a valid password when one is required. The run is
    /// then handed to RunOperationAsync. Each failed check returns before any busy state is set.
    /// </summary>
    private async Task CreateArchiveAsync()
    {
        if (_inputs.Items.Count == 0)
        {
            MessageBox.Show(this, "Ajoutez au moins un fichier ou un dossier.", "ZalviLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var selectedFormat = GetSelectedFormat();
        if (!ArchiveFormatInfo.CanCreate(selectedFormat))
        {
            MessageBox.Show(this, "Ce format est disponible uniquement pour l’extraction. Choisissez un format marqué « création et extraction ».", "Format en extraction uniquement", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(_archivePath.Text))
        {
            // The dialog fills _archivePath only when the user confirms. Cancelling leaves the
            // path empty and ends creation.
            ChooseArchiveOutput();
            if (string.IsNullOrWhiteSpace(_archivePath.Text)) return;
        }

        // Forces the extension to match the format before the path is used. The rewritten text is
        // then what both services receive and what the log shows.
        _archivePath.Text = ArchiveFormatInfo.EnsureExtension(_archivePath.Text, selectedFormat);
        var password = GetSelectedPassword();
        // GetSelectedPassword has already shown its message when it returns null for a checked
        // box, so this return just aborts. For formats without password support, a null password
        // is expected and creation continues.
        if (ArchiveFormatInfo.SupportsPassword(selectedFormat) && _usePassword.Checked && password is null) return;
        var paths = _inputs.Items.Cast<string>().ToArray();
        // Index 3 and any unexpected index both fall back to Maximum.
        var preset = _preset.SelectedIndex switch
        {
            0 => CompressionPreset.TresRapide,
            1 => CompressionPreset.Rapide,
            2 => CompressionPreset.Equilibre,
            _ => CompressionPreset.Maximum
        };

        await RunOperationAsync(async (progress, token) =>
        {
            var timer = Stopwatch.StartNew();
            // Only the Pelletix Hybrid format goes through ArchiveService and receives the password;
            // standard formats are created without one.
            var result = selectedFormat == ArchiveOutputFormat.PelletixHybrid
                ? await _archiveService.CreateAsync(paths, _archivePath.Text, preset, password, progress, token)
                : await _standardArchiveService.CreateAsync(paths, _archivePath.Text, selectedFormat, preset, progress, token);
            timer.Stop();
            AppendLog($"Archive créée ({ArchiveFormatInfo.GetDisplayName(selectedFormat)}) : {_archivePath.Text}");
            AppendResult(result, timer.Elapsed);

            // The 50 % goal uses integer division. For example, with 1001 original bytes the
            // target is 500, so an archive of 500 bytes meets it and one of 501 bytes misses it by
            // 1.
            var target = result.OriginalBytes / 2;
            // Guards the division when nothing was read. With zero original bytes the ratio is
            // shown as 0 %, and since the target is also 0 only an empty archive counts as meeting
            // it.
            var ratioPercent = result.OriginalBytes == 0
                ? 0
                : ((double)result.ArchiveBytes / result.OriginalBytes) * 100d;
            if (result.ArchiveBytes <= target)
            {
                AppendLog($"Objectif 50 % atteint : l’archive représente {ratioPercent:F2} % de la taille d’origine.");
                _status.Text = $"Objectif 50 % atteint — {FormatBytes(result.ArchiveBytes)}";
            }
            else
            {
                // Worked example: 1000 original bytes and a 700-byte archive give a target of 500,
                // a ratio of 70.00 % and 200 bytes reported as missing.
                var missingBytes = Math.Max(0L, result.ArchiveBytes - target);
                AppendLog($"Objectif 50 % non atteint. Résultat obtenu : {ratioPercent:F2} %.");
                AppendLog("Écart avec l’objectif : " + FormatBytes(missingBytes) + ".");
                _status.Text = $"Compression terminée — archive : {ratioPercent:F2} % de l’original.";
            }
        });
    }
    /// <summary>
    /// Takes the archive either from the startup path, which is made absolute and checked for
    /// existence, or from an open dialog. It then always asks for a destination folder. Either
    /// dialog being cancelled returns before the busy state is entered.
    /// </summary>
    private async Task ExtractArchiveAsync(string? preselectedArchive = null)
    {
        string archiveFile;
        if (!string.IsNullOrWhiteSpace(preselectedArchive))
        {
            archiveFile = Path.GetFullPath(preselectedArchive);
            if (!File.Exists(archiveFile))
            {
                MessageBox.Show(this, "L’archive sélectionnée est introuvable.", "ZalviLin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        else
        {
            using var archiveDialog = new OpenFileDialog { Title = "Choisir une archive", Filter = ArchiveFormatInfo.GetOpenFilter(), CheckFileExists = true };
            if (archiveDialog.ShowDialog(this) != DialogResult.OK) return;
            archiveFile = archiveDialog.FileName;
        }

        using var folderDialog = new FolderBrowserDialog { Description = "Choisir le dossier de destination", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (folderDialog.ShowDialog(this) != DialogResult.OK) return;

        // The engine is chosen from the archive file itself, not from the format combo, so
        // extraction works whatever format is currently selected.
        var isPelletixArchive = ArchiveFormatInfo.IsPelletixArchive(archiveFile);
        // Unlike creation, extraction applies no minimum length. Any non-empty text is sent when
        // the box is checked, and it is passed to both engines.
        var password = _usePassword.Checked && !string.IsNullOrEmpty(_password.Text) ? _password.Text : null;
        await RunOperationAsync(async (progress, token) =>
        {
            var timer = Stopwatch.StartNew();
            var result = isPelletixArchive
                ? await _archiveService.ExtractAsync(archiveFile, folderDialog.SelectedPath, password, progress, token)
                : await _standardArchiveService.ExtractAsync(archiveFile, folderDialog.SelectedPath, password, progress, token);
            timer.Stop();
            AppendLog($"Archive extraite vers : {folderDialog.SelectedPath}");
            AppendResult(result, timer.Elapsed);
            _status.Text = "Extraction terminée avec succès.";
            // This runs inside the operation, so the busy state stays on until the user answers
            // the prompt.
            if (MessageBox.Show(this, "Extraction terminée. Voulez-vous ouvrir le dossier de destination ?", "ZalviLin", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(folderDialog.SelectedPath) { UseShellExecute = true });
        });
    }

    /// <summary>
    /// Shared runner for create and extract. It enters the busy state, creates the token source,
    /// wraps progress reporting, and maps each outcome to status, progress text and log entries.
    /// The finally block always clears the busy state, even when the operation fails.
    /// </summary>
    private async Task RunOperationAsync(Func<IProgress<ArchiveProgress>, CancellationToken, Task> operation)
    {
        SetBusy(true);
        _operationCancellation = new CancellationTokenSource();
        var progressWatch = Stopwatch.StartNew();
        // Progress is created on the UI thread, so its callback is posted back there and may touch
        // controls directly.
        var progress = new Progress<ArchiveProgress>(value =>
        {
            // Clamped because ProgressBar.Value throws for values outside Minimum to Maximum (0 to
            // 100).
            var percent = Math.Clamp(value.Percent, 0, 100);
            _progress.Value = percent;
            var state = string.IsNullOrWhiteSpace(value.CurrentItem)
                ? value.Stage
                : value.Stage + " — " + value.CurrentItem;
            var speed = "calcul du débit…";
            var remaining = "calcul en cours…";
            var elapsedSeconds = progressWatch.Elapsed.TotalSeconds;
            // Throughput is only estimated after one second and once some bytes have been
            // processed, so early reports show the placeholder text instead of wild figures. The
            // rate is averaged over the whole run, not the last interval.
            if (elapsedSeconds >= 1d && value.ProcessedBytes > 0)
            {
                var bytesPerSecond = value.ProcessedBytes / elapsedSeconds;
                if (bytesPerSecond > 0)
                {
                    speed = FormatBytes((long)bytesPerSecond) + "/s";
                    if (value.TotalBytes > value.ProcessedBytes)
                    {
                        // Worked example: 50 MiB processed after 5 s gives 10 MiB/s. With 150 MiB
                        // in total, 100 MiB remain, which FormatDuration shows as "10 s".
                        var missingBytes = value.TotalBytes - value.ProcessedBytes;
                        remaining = FormatDuration(TimeSpan.FromSeconds(missingBytes / bytesPerSecond));
                    }
                    else
                    {
                        // When processed bytes reach or pass the total, remaining time is shown as
                        // zero instead of a negative duration.
                        remaining = "0 s";
                    }
                }
            }
            _progressInfo.Text = $"{percent} % • {speed} • " +
                $"restant : {remaining}";
            // Without a known total, only the stage and current item are shown, because a
            // "processed / total" pair would be meaningless.
            _status.Text = value.TotalBytes > 0
                ? $"{state} • {FormatBytes(value.ProcessedBytes)} / {FormatBytes(value.TotalBytes)}"
                : state;
        });

        try
        {
            await operation(progress, _operationCancellation.Token);
            // Forces a full bar on success, since the last report may have been below 100.
            _progress.Value = 100;
            _progressInfo.Text = "100 % • Terminé";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Opération annulée.";
            // The bar keeps the last reported percentage, so the text shows how far the run got
            // before it was cancelled.
            _progressInfo.Text = $"{_progress.Value} % • Annulé";
            AppendLog("Opération annulée par l’utilisateur.");
        }
        catch (UnauthorizedAccessException error)
        {
            _status.Text = "Échec du chiffrement ou du mot de passe.";
            _progressInfo.Text = $"{_progress.Value} % • Échec";
            MessageBox.Show(this, error.Message, "ZalviLin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AppendLog("ERREUR : " + error.Message);
        }
        catch (Exception error)
        {
            _status.Text = "Une erreur est survenue.";
            _progressInfo.Text = $"{_progress.Value} % • Erreur";
            MessageBox.Show(this, error.Message, "ZalviLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            AppendLog("ERREUR : " + error);
        }
        finally
        {
            progressWatch.Stop();
            // Disposing and nulling the source here is what makes UpdateFormatUi consider the
            // control idle again. A Cancel click after this point does nothing because the field
            // is null.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            SetBusy(false);
        }
    }
    private void AddFiles()
    {
        using var dialog = new OpenFileDialog { Title = "Ajouter des fichiers", Multiselect = true, CheckFileExists = true, Filter = "Tous les fichiers (*.*)|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            foreach (var file in dialog.FileNames) AddInputIfMissing(file);
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Ajouter un dossier et tous ses fichiers", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            AddInputIfMissing(dialog.SelectedPath);
    }

    /// <summary>
    /// Comparison ignores case, so for example "C:\Data" and "c:\data" count as the same entry and
    /// only the first is kept.
    /// </summary>
    private void AddInputIfMissing(string path)
    {
        var exists = _inputs.Items.Cast<string>().Any(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        if (!exists) _inputs.Items.Add(path);
    }

    private void RemoveSelected()
    {
        // The selection is copied first because removing an item changes SelectedItems while it is
        // being enumerated.
        foreach (var item in _inputs.SelectedItems.Cast<object>().ToArray())
            _inputs.Items.Remove(item);
    }

    /// <summary>
    /// Opens a save dialog for the current format with a default name of "Archive" plus the
    /// format's extension. Extract-only formats are rejected with the same message
    /// CreateArchiveAsync uses.
    /// </summary>
    private void ChooseArchiveOutput()
    {
        var selectedFormat = GetSelectedFormat();
        if (!ArchiveFormatInfo.CanCreate(selectedFormat))
        {
            MessageBox.Show(this, "Ce format est disponible uniquement pour l’extraction. Choisissez un format marqué « création et extraction ».", "Format en extraction uniquement", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var extension = ArchiveFormatInfo.GetExtension(selectedFormat);
        using var dialog = new SaveFileDialog
        {
            Title = "Créer une archive",
            Filter = ArchiveFormatInfo.GetSaveFilter(selectedFormat),
            DefaultExt = extension.TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "Archive" + extension
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _archivePath.Text = ArchiveFormatInfo.EnsureExtension(dialog.FileName, selectedFormat);
    }

    /// <summary>
    /// Returns null in three cases: the format has no password support, the box is unchecked, or
    /// the text is blank or shorter than 8 characters. Only the last case shows a message, which is
    /// how the caller tells a refusal apart from "no password wanted".
    /// </summary>
    private string? GetSelectedPassword()
    {
        if (!ArchiveFormatInfo.SupportsPassword(GetSelectedFormat()) || !_usePassword.Checked) return null;
        if (string.IsNullOrWhiteSpace(_password.Text) || _password.Text.Length < 8)
        {
            MessageBox.Show(this, "Utilisez un mot de passe d’au moins 8 caractères.", "ZalviLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return _password.Text;
    }

    private ArchiveOutputFormat GetSelectedFormat()
    {
        // The clamp turns SelectedIndex -1 (no selection) into the first format. The cast only
        // maps correctly while the enum values run from 0 to n-1 in declaration order, matching
        // how the combo was filled.
        var index = Math.Clamp(_format.SelectedIndex, 0, Enum.GetValues<ArchiveOutputFormat>().Length - 1);
        return (ArchiveOutputFormat)index;
    }

    /// <summary>
    /// Recomputes control states from the selected format and the busy flag. It also reapplies the
    /// extension to a non-empty archive path, so switching format renames the pending output, and
    /// it shows either the engine name or a hint to use the extract button.
    /// </summary>
    private void UpdateFormatUi()
    {
        var selectedFormat = GetSelectedFormat();
        var canCreate = ArchiveFormatInfo.CanCreate(selectedFormat);
        var busy = _operationCancellation is not null;

        _createButton.Enabled = !busy && canCreate;
        _preset.Enabled = !busy && canCreate;
        // The password stays available for extract-only formats because extraction can also use
        // it.
        _usePassword.Enabled = !busy;
        _password.Enabled = !busy && _usePassword.Checked;

        if (canCreate)
        {
            if (!string.IsNullOrWhiteSpace(_archivePath.Text))
                _archivePath.Text = ArchiveFormatInfo.EnsureExtension(_archivePath.Text, selectedFormat);
            var requiredEngine = ArchiveFormatInfo.GetRequiredEngine(selectedFormat, _usePassword.Checked);
            _status.Text = "Format de création sélectionné : " + ArchiveFormatInfo.GetDisplayName(selectedFormat) + " • moteur : " + requiredEngine;
        }
        else
        {
            _status.Text = ArchiveFormatInfo.GetDisplayName(selectedFormat) + ". Utilisez le bouton « Extraire une archive ».";
        }
    }

    /// <summary>
    /// Locks or unlocks every input control for a run. Unlike UpdateFormatUi it also covers the
    /// format combo, Extract and Cancel. Create and preset are re-enabled only for formats that can
    /// be created.
    /// </summary>
    private void SetBusy(bool busy)
    {
        var canCreate = ArchiveFormatInfo.CanCreate(GetSelectedFormat());
        _createButton.Enabled = !busy && canCreate;
        _extractButton.Enabled = !busy;
        _cancelButton.Enabled = busy;
        _format.Enabled = !busy;
        _preset.Enabled = !busy && canCreate;
        _usePassword.Enabled = !busy;
        _password.Enabled = !busy && _usePassword.Checked;
        UseWaitCursor = busy;
        if (busy)
        {
            // Resets the bar on entry so a new run never starts from the previous run's final
            // percentage.
            _progress.Value = 0;
            _progressInfo.Text = "0 % • Préparation…";
        }
    }

    /// <summary>
    /// Writes a fixed-width summary block to the log. A non-zero ChunkSize marks a result with
    /// block statistics, and any other result is labelled as a standard format.
    /// </summary>
    private void AppendResult(ArchiveResult result, TimeSpan elapsed)
    {
        AppendLog($"Fichiers              : {result.FileCount:N0}");
        AppendLog("Taille d’origine      : " + FormatBytes(result.OriginalBytes));
        AppendLog("Taille de l’archive   : " + FormatBytes(result.ArchiveBytes));
        AppendLog($"Gain                  : {result.SavedPercent:F2} %");
        if (result.ChunkSize > 0)
        {
            AppendLog($"Blocs référencés     : {result.ReferencedChunkCount:N0}");
            AppendLog($"Blocs uniques stockés: {result.UniqueChunkCount:N0}");
            AppendLog("Taille des blocs      : " + FormatBytes(result.ChunkSize));
            AppendLog($"Threads de compression: {result.WorkerCount:N0}");
        }
        else
        {
            AppendLog("Moteur                : format standard");
        }
        AppendLog($"Durée                 : {elapsed:hh\\:mm\\:ss}");
        // Skips the average rate for a zero duration to avoid dividing by zero. The rate is based
        // on original bytes for both creation and extraction.
        if (elapsed.TotalSeconds > 0)
            AppendLog("Débit moyen           : " + FormatBytes((long)(result.OriginalBytes / elapsed.TotalSeconds)) + "/s");
        AppendLog(new string('-', 66));
    }

    /// <summary>
    /// Each entry is prefixed with the local wall-clock time and ends with a newline, and
    /// AppendText scrolls the box to the end.
    /// </summary>
    private void AppendLog(string message) => _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For example,
    /// 1536 gives "1.50 Ko" (with the current culture's separators), and values beyond the terabyte
    /// range stay in "To".
    /// </summary>
    private static string FormatBytes(long value)
    {
        string[] suffixes = ["o", "Ko", "Mo", "Go", "To"];
        double number = value;
        var suffix = 0;
        while (number >= 1024 && suffix < suffixes.Length - 1)
        {
            number /= 1024;
            suffix++;
        }

        return $"{number:N2} {suffixes[suffix]}";
    }

    /// <summary>
    /// Picks the coarsest fitting unit. For example, 3725 s gives "1 h 02 min", 125 s gives "2 min
    /// 05 s" and 42.7 s gives "42 s".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        if (value.TotalHours >= 1)
            return $"{(int)value.TotalHours} h {value.Minutes:00} min";
        if (value.TotalMinutes >= 1)
            return $"{(int)value.TotalMinutes} min {value.Seconds:00} s";

        return Math.Max(0, value.Seconds) + " s";
    }

    /// <summary>
    /// Every section frame comes from here, so padding, colors and the 10-pixel corner radius stay
    /// consistent across the page.
    /// </summary>
    private static GroupBox CreateGroup(string title) => new ModernGroupBox
    {
        Text = title,
        Dock = DockStyle.Fill,
        Padding = new Padding(10, 14, 10, 10),
        Margin = new Padding(0, 5, 0, 5),
        BackColor = UiSurface,
        ForeColor = UiText,
        BorderColor = UiBorder,
        CornerRadius = 10
    };

    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoSize = false,
        Margin = new Padding(2, 0, 4, 0),
        ForeColor = UiText,
        BackColor = Color.Transparent
    };

    /// <summary>
    /// The default width applies only when dockToFill is false. Docked buttons take their cell's
    /// size, while the 80×30 minimum size still applies.
    /// </summary>
    private static Button CreateButton(string text, EventHandler click, int width = 145, bool dockToFill = false)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 34,
            MinimumSize = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 2, 0, 2),
            Dock = dockToFill ? DockStyle.Fill : DockStyle.None,
            AutoEllipsis = true,
            BackColor = UiField,
            ForeColor = UiText,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = UiBorder;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 45, 68);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(24, 57, 82);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Styles an existing field instead of creating a new button, because Create and Extract are
    /// kept as fields for SetBusy and UpdateFormatUi to toggle.
    /// </summary>
    private static void ConfigurePrimaryButton(Button button, string text, int width)
    {
        button.Text = text;
        button.AutoSize = false;
        button.Size = new Size(width, 40);
        button.Margin = new Padding(0, 1, 10, 3);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = UiAccentHover;
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(29, 139, 191);
        button.BackColor = UiAccent;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Group box that draws its own rounded border and title instead of the system frame, so it can
    /// match the dark palette.
    /// </summary>
    private sealed class ModernGroupBox : GroupBox
    {
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color BorderColor { get; set; } = UiBorder;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int CornerRadius { get; set; } = 10;

        public ModernGroupBox()
        {
            DoubleBuffered = true;
            FlatStyle = FlatStyle.Flat;
        }

        /// <summary>
        /// Clears the whole surface, draws the rounded border starting half a title height down,
        /// then paints a background strip behind the title so the border line does not run through
        /// the text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.Clear(BackColor);

            var titleSize = e.Graphics.MeasureString(Text, Font);
            // The border's top sits at half the title height, but at least 7 pixels. Width and
            // height are kept at least 1, so a very small box still gives a valid rectangle.
            var rect = new Rectangle(
                0,
                Math.Max(7, (int)(titleSize.Height / 2)),
                Math.Max(1, Width - 1),
                Math.Max(1, Height - Math.Max(8, (int)(titleSize.Height / 2)) - 1));
            using var path = CreateRoundedRectangle(rect, CornerRadius);
            using var pen = new Pen(BorderColor, 1f);
            e.Graphics.DrawPath(pen, path);

            // The background strip starts at x 14 and is 12 pixels wider than the text, leaving a
            // small gap on each side of the title drawn at x 18.
            var textRect = new RectangleF(14, 0, titleSize.Width + 12, titleSize.Height + 2);
            using var background = new SolidBrush(BackColor);
            e.Graphics.FillRectangle(background, textRect);
            using var text = new SolidBrush(ForeColor);
            e.Graphics.DrawString(Text, Font, text, 18, 0);
        }

        /// <summary>
        /// Adds one quarter arc per corner, clockwise from the top-left, and closes the figure so
        /// the straight edges join the arcs. The diameter is at least 2, so a radius of 0 still
        /// gives valid arcs.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectangle(Rectangle rectangle, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            var diameter = Math.Max(2, radius * 2);
            var arc = new Rectangle(rectangle.X, rectangle.Y, diameter, diameter);

            path.AddArc(arc, 180, 90);
            arc.X = rectangle.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rectangle.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rectangle.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
    /// <summary>
    /// Copies the decoded image into a new Bitmap because an image read with Image.FromStream needs
    /// its stream to stay open. The copy stays valid after both the stream and the source image are
    /// disposed. The caller owns the returned bitmap.
    /// </summary>
    private static Image? LoadEmbeddedImage(string resourceName)
    {
        using var stream = typeof(ZalviLinControl).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return null;
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }
}

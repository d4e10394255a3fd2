/*
 * Runs a WPF window for describing a voice, hands the description to a local Python engine as a
 * child process, and lets the user play and save the resulting WAV. Generate validates the inputs,
 * writes the request to a JSON file under data/logs and starts the engine, sending its output
 * streams to per-job log files. A timer drives Tick, which polls for the engine's exit and reads
 * the last non-blank stdout line as a JSON result holding the WAV path and design. Play and Save
 * use that result, and Main sets up the paths, loads the window, wires the handlers and restores
 * the last design.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

class VoiceDesigner
{
    /// <summary>
    /// Main looks up the x:Name values here by string and casts them, so renaming or retyping an
    /// element breaks startup. Play, Save and Stop begin disabled and are enabled only once a
    /// result exists.
    /// </summary>
    const string Xaml = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Title='SynoVio Voice Designer' Width='850' Height='790' MinWidth='720' MinHeight='650' Background='#F8F7FC' WindowStartupLocation='CenterScreen' FontFamily='Segoe UI'>
      <Window.Resources>
        <Style TargetType='Button'><Setter Property='Padding' Value='18,10'/><Setter Property='Margin' Value='0,0,10,0'/><Setter Property='Background' Value='#EAE3F4'/><Setter Property='Foreground' Value='#322044'/><Setter Property='BorderThickness' Value='0'/><Setter Property='FontSize' Value='14'/></Style>
        <Style TargetType='TextBox'><Setter Property='Padding' Value='12,10'/><Setter Property='FontSize' Value='15'/><Setter Property='BorderBrush' Value='#D8CCE8'/></Style>
      </Window.Resources>
      <Grid Margin='30'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>
        <StackPanel><TextBlock Text='SYNOVIO' Foreground='#7950B3' FontWeight='Bold'/><TextBlock Text='Design a voice of your own.' FontSize='30' FontWeight='SemiBold' Foreground='#28183E' Margin='0,8,0,5'/><TextBlock Text='Describe an original adult voice. Generate locally. Listen and keep the WAV.' Foreground='#62576F' FontSize='15'/></StackPanel>
        <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto' Margin='0,20,0,15'><StackPanel>
          <TextBlock Text='VOICE NAME'/><TextBox x:Name='VoiceName' AutomationProperties.Name='Voice name' Text='My original voice' MaxLength='80'/>
          <TextBlock Text='DESCRIBE THE VOICE' Margin='0,15,0,7'/><TextBox x:Name='Description' AutomationProperties.Name='Voice description' Height='105' AcceptsReturn='True' TextWrapping='Wrap' MaxLength='600' Text='An original adult woman with a warm, clear middle register, relaxed conversational pacing, natural English pronunciation, and thoughtful expression.'/>
          <TextBlock Text='WHAT SHOULD IT SAY?' Margin='0,15,0,7'/><TextBox x:Name='Speech' AutomationProperties.Name='Sample speech' Height='95' AcceptsReturn='True' TextWrapping='Wrap' MaxLength='300' Text='Hello! This is my new original voice. I am glad to meet you.'/>
          <Grid Margin='0,14,0,0'><Grid.ColumnDefinitions><ColumnDefinition Width='150'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><StackPanel><TextBlock Text='SEED'/><TextBox x:Name='Seed' AutomationProperties.Name='Seed' Text='1161003' Margin='0,5,14,0'/></StackPanel><TextBlock Grid.Column='1' Text='The description and seed provide best-effort continuity. Listen to each result; identical speaker identity is not guaranteed.' TextWrapping='Wrap' VerticalAlignment='Center' Foreground='#73687F' FontSize='12'/></Grid>
          <StackPanel Orientation='Horizontal' Margin='0,20,0,12'><Button x:Name='Generate' Content='Generate voice' Background='#6B3BB5' Foreground='White'/><Button x:Name='Play' Content='Play' IsEnabled='False'/><Button x:Name='Save' Content='Save WAV...' IsEnabled='False'/><Button x:Name='Stop' Content='Stop playback' IsEnabled='False'/></StackPanel>
        </StackPanel></ScrollViewer>
        <StackPanel Grid.Row='2'><ProgressBar x:Name='Progress' Height='5' Foreground='#8457C6'/><TextBlock x:Name='Status' Text='Ready. Nothing is uploaded during generation.' TextWrapping='Wrap' Margin='0,12,0,16'/><TextBlock Text='LOCAL &amp; ORIGINAL — No donor recordings, cloning, or system-voice fallback' FontWeight='SemiBold' Foreground='#665776'/><TextBlock Text='Synthetic audio. Do not imitate real people or existing characters.' Foreground='#80748D' FontSize='12' Margin='0,7,0,0'/></StackPanel>
      </Grid></Window>";
    /// <summary>
    /// These statics form the state shared by the handlers. All are touched on the UI thread except
    /// stdout and stderr, which the output callbacks also read. design holds whatever value the
    /// engine returned under "design", kept as deserialized so that Save can serialize it again.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Encoding Utf8 = new UTF8Encoding(false);
    static Window window;
    static TextBox name, description, speech, seed;
    static TextBlock status;
    static Button generate, play, save, stop;
    static ProgressBar progress;
    static DispatcherTimer timer;
    static Process worker;
    static System.Media.SoundPlayer player;
    static string app, install, data, logs, settings, stdout, stderr, wav;
    static object design;

    /// <summary>
    /// Quotes one argument using the Windows command-line convention. Backslashes are counted and
    /// written only when a non-backslash follows: before a quote they are doubled plus one escape,
    /// otherwise they are copied as-is. For example, C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    static string Quote(string value)
    {
        StringBuilder s = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { s.Append('\\', slashes * 2 + 1); s.Append('"'); slashes = 0; }
            else { s.Append('\\', slashes); s.Append(c); slashes = 0; }
        }
        // Trailing backslashes are doubled so they do not escape the closing quote.
        s.Append('\\', slashes * 2);
        s.Append('"');
        return s.ToString();
    }

    static TextBox Box(string id) { return (TextBox)window.FindName(id); }
    static Button Button(string id) { return (Button)window.FindName(id); }

    /// <summary>
    /// Loads the last saved design into the text boxes. A missing key or bad JSON throws and is
    /// reported in the status line. Fields assigned before the failing key keep their restored
    /// values.
    /// </summary>
    static void Restore()
    {
        if (!File.Exists(settings)) return;
        try
        {
            Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settings));
            name.Text = Convert.ToString(d["name"]);
            description.Text = Convert.ToString(d["description"]);
            speech.Text = Convert.ToString(d["text"]);
            seed.Text = Convert.ToString(d["seed"]);
        }
        catch { status.Text = "Previous settings could not be restored. Enter a new design."; }
    }

    /// <summary>
    /// Checks the inputs, persists the request and starts the engine. started separates failures
    /// before Process.Start, where nothing is running, from failures after it, where the engine
    /// must still be waited for.
    /// </summary>
    static void Generate(object sender, RoutedEventArgs e)
    {
        bool started = false;
        try
        {
            long n;
            // Only whole, nonnegative numbers within long range pass. For example, "abc", "-1" and
            // "1.5" are rejected before any file is written.
            if (!long.TryParse(seed.Text, out n) || n < 0) throw new Exception("Enter a nonnegative whole-number seed.");
            if (string.IsNullOrWhiteSpace(description.Text) || string.IsNullOrWhiteSpace(speech.Text)) throw new Exception("Enter a description and sample text.");
            if (player != null) player.Stop();
            Dictionary<string, object> request = new Dictionary<string, object>
            { { "name", name.Text.Trim() }, { "description", description.Text.Trim() },
              { "text", speech.Text.Trim() }, { "seed", n } };
            string json = Json.Serialize(request);
            // last-design.json is overwritten on every valid attempt, whatever the engine's
            // outcome, so Restore brings back the last request.
            File.WriteAllText(settings, json, Utf8);
            // A new GUID per job keeps the request and log names unique, so earlier runs' files
            // stay in data/logs.
            string job = Guid.NewGuid().ToString("N");
            string requestPath = Path.Combine(logs, job + ".request.json");
            File.WriteAllText(requestPath, json, Utf8);
            stdout = Path.Combine(logs, job + ".out.log");
            stderr = Path.Combine(logs, job + ".error.log");
            // Both logs are created empty before the start, so Tick can read stdout even when the
            // engine prints nothing.
            File.WriteAllText(stdout, "", Utf8);
            File.WriteAllText(stderr, "", Utf8);
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(install, "runtime", "python.exe"),
                "-B " + Quote(Path.Combine(app, "voice_cli.py")) + " --request " + Quote(requestPath));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = app;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // The data callbacks run off the UI thread and may overlap. Each lock serializes
            // appends to its own file, and the two files do not block each other.
            object outputLock = new object(), errorLock = new object();
            worker = new Process();
            worker.StartInfo = info;
            worker.OutputDataReceived += delegate(object s, DataReceivedEventArgs line)
            { if (line.Data != null) lock (outputLock) File.AppendAllText(stdout, line.Data + Environment.NewLine, Utf8);};
            worker.ErrorDataReceived += delegate(object s, DataReceivedEventArgs line)
            { if (line.Data != null) lock (errorLock) File.AppendAllText(stderr, line.Data + Environment.NewLine, Utf8);};
            worker.Start();
            started = true;
            worker.BeginOutputReadLine();
            worker.BeginErrorReadLine();
            // All buttons stay off while the engine runs, which also keeps Generate from replacing
            // worker mid-job. Tick turns Generate back on.
            generate.IsEnabled = play.IsEnabled = save.IsEnabled = stop.IsEnabled = false;
            // The previous result is cleared so that Play and Save cannot use stale audio once a
            // new job starts.
            wav = null;
            design = null;
            progress.IsIndeterminate = true;
            status.Text = "Generating locally. Please wait. Model loading and generation have a five-minute timeout.";
            timer.Start();
        }
        catch (Exception error)
        {
            if (worker != null && !started) { worker.Dispose(); worker = null; }
            // The process is running even though reading its output failed. The same waiting state
            // is set up so Tick can still collect the exit code.
            if (worker != null && started)
            {
                generate.IsEnabled = play.IsEnabled = save.IsEnabled = stop.IsEnabled = false;
                progress.IsIndeterminate = true;
                timer.Start();
                status.Text = "The engine started but its output could not be opened. Wait for it to finish; details remain in data/logs. " + error.Message;
            }
            else status.Text = error.Message;
        }
    }

    /// <summary>
    /// Fires every 350 ms and does nothing until the engine has exited.
    /// </summary>
    static void Tick(object sender, EventArgs e)
    {
        if (worker == null || !worker.HasExited) return;
        // After HasExited, the parameterless WaitForExit also waits for the redirected streams to
        // drain, so the stdout log is complete before it is read.
        worker.WaitForExit();
        int exit = worker.ExitCode;
        worker.Dispose();
        worker = null;
        timer.Stop();
        generate.IsEnabled = true;
        progress.IsIndeterminate = false;
        // On failure Play, Save and Stop stay disabled, because Generate turned them off.
        if (exit != 0)
        {
            status.Text = "Generation failed. The request and error log are retained in the data/logs folder. See Troubleshooting in the guide.";
            return;
        }
        try
        {
            // The engine's result is taken as its last non-blank stdout line, parsed as JSON. If
            // there is no such line, Last throws and its message is shown.
            string output = File.ReadLines(stdout).Last(line => !string.IsNullOrWhiteSpace(line));
            Dictionary<string, object> result = Json.Deserialize<Dictionary<string, object>>(output);
            wav = Convert.ToString(result["wav"]);
            design = result["design"];
            // A result whose file is absent leaves Play and Save disabled, even though wav and
            // design were assigned.
            if (!File.Exists(wav)) throw new Exception("The engine did not return an audio file.");
            play.IsEnabled = save.IsEnabled = true;
            status.Text = "Your voice is ready. Play it, then save a copy if you like it.";
        }
        catch (Exception error) { status.Text = error.Message; }
    }

    /// <summary>
    /// Stops and disposes any earlier player before creating one for the current wav.
    /// SoundPlayer.Play returns at once and plays in the background.
    /// </summary>
    static void Play(object sender, RoutedEventArgs e)
    {
        try
        {
            if (player != null) { player.Stop(); player.Dispose(); }
            player = new System.Media.SoundPlayer(wav);
            player.Play();
            stop.IsEnabled = true;
            status.Text = "Playing through your Windows default audio output.";
        }
        catch (Exception error) { status.Text = error.Message; }
    }
    /// <summary>
    /// Builds a default file name from the voice name. For example, "a/b:c" becomes "a_b_c", and a
    /// name that is empty after trimming falls back to "My original voice".
    /// </summary>
    static void Save(object sender, RoutedEventArgs e)
    {
        try
        {
            string safe = new string(name.Text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            if (safe.Length == 0) safe = "My original voice";
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "WAV audio (*.wav)|*.wav"; dialog.FileName = safe + ".wav"; dialog.AddExtension = true;
            dialog.DefaultExt = ".wav"; dialog.OverwritePrompt = true;
            if (dialog.ShowDialog(window) != true) return;
            // The chosen file is overwritten, matching the overwrite prompt the dialog already
            // showed.
            File.Copy(wav, dialog.FileName, true);
            // The design is written next to the WAV. For example, Voice.wav gets Voice.voice.json
            // beside it, replacing any existing file.
            File.WriteAllText(Path.ChangeExtension(dialog.FileName, ".voice.json"), Json.Serialize(design), Utf8);
            status.Text = "Saved the WAV and design settings.";
        }
        catch (Exception error) { status.Text = error.Message; }
    }

    /// <summary>
    /// WPF requires a single-threaded apartment for its UI thread.
    /// </summary>
    [STAThread]
    static int Main()
    {
        try
        {
            // The trailing separator is trimmed so GetParent goes up one level. For example,
            // C:\X\app\ gives app C:\X\app and install C:\X. Without the trim, GetParent would
            // return C:\X\app itself.
            app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            install = Directory.GetParent(app).FullName;
            data = Path.Combine(install, "data");
            logs = Path.Combine(data, "logs");
            settings = Path.Combine(data, "last-design.json");
            // This also creates data, so later writes to settings and logs have a folder to go
            // into.
            Directory.CreateDirectory(logs);
            Application application = new Application();
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            using (XmlReader reader = XmlReader.Create(new StringReader(Xaml)))
                window = (Window)XamlReader.Load(reader);
            name = Box("VoiceName"); description = Box("Description"); speech = Box("Speech"); seed = Box("Seed");
            status = (TextBlock)window.FindName("Status"); progress = (ProgressBar)window.FindName("Progress");
            generate = Button("Generate"); play = Button("Play"); save = Button("Save"); stop = Button("Stop");
            timer = new DispatcherTimer(); timer.Interval = TimeSpan.FromMilliseconds(350); timer.Tick += Tick;
            generate.Click += Generate; play.Click += Play; save.Click += Save;
            stop.Click += delegate(object s, RoutedEventArgs e) { if (player != null) player.Stop(); status.Text = "Playback stopped."; };
            // Restore runs after the controls are bound, because it writes into them and into
            // status.
            Restore();
            // Without the bundled runtime, Generate cannot start the engine and is disabled.
            if (!File.Exists(Path.Combine(install, "runtime", "python.exe"))) { generate.IsEnabled = false; status.Text = "Run Setup to install the local engine and model."; }
            // Closing is refused while the engine runs, so the window cannot go away while the
            // process still needs to be awaited. Otherwise playback and the timer are stopped.
            window.Closing += delegate(object s, CancelEventArgs e)
            {
                if (worker != null && !worker.HasExited) { e.Cancel = true; MessageBox.Show(window, "Generation is still running. Wait for it to finish or reach its five-minute timeout before closing.", "Voice Designer"); }
                else { if (player != null) { player.Stop(); player.Dispose(); } timer.Stop(); }
            };
            application.Run(window);
            return 0;
        }
        catch (Exception error) { MessageBox.Show(error.Message, "Voice Designer could not start"); return 1; }
    }
}

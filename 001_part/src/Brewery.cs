/*
 * Starts a Windows Forms app that either installs itself or shows a home window, depending on the
 * name of the running executable. The install path copies the running executable into a versioned
 * folder under local app data, creates desktop and Start menu shortcuts to it through the
 * WScript.Shell COM object, and launches the copy. The normal path makes sure a folder tree with a
 * starter Markdown note exists under the user's Documents folder and records an activity entry. It
 * then builds one form whose buttons open a web page, an integrations dialog, that folder in
 * Explorer and an activity journal. An exception from either path is shown in a message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;

internal static class Brewery
{
    /// <summary>
    /// Root folder under the Personal (Documents) folder, which Note and PrepareVault build on and
    /// the folder button opens.
    /// </summary>
    static readonly string Vault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Северный хмель");
    const string Name = "Северный хмель";
    static string Note => Path.Combine(Vault, "Память", "Главная.md");
    /// <summary>
    /// Can run repeatedly: CreateDirectory does nothing for existing folders, and the starter note
    /// is written only when it is missing, so existing content is kept.
    /// </summary>
    static void PrepareVault()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Note)!);
        Directory.CreateDirectory(Path.Combine(Vault, "Документы"));
        if (!File.Exists(Note))
        {
            // CreateNew throws instead of overwriting if the file appears between the Exists check
            // and here, and the exception reaches Main's catch.
            using var f = new FileStream(Note, FileMode.CreateNew, FileAccess.Write);
            // UTF8Encoding(false) writes the note without a byte-order mark.
            using var w = new StreamWriter(f, new System.Text.UTF8Encoding(false));
            w.WriteLine("# Северный хмель\n\n## Решения\n\n## Текущие задачи\n");
        }
    }
    /// <summary>
    /// Writes folder\Name.lnk pointing at target, using the target's first icon and the target's
    /// folder as the working directory.
    /// </summary>
    static void Shortcut(string folder, string target)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true))!;
        dynamic link = shell.CreateShortcut(Path.Combine(folder,Name+".lnk"));
        // The finally block releases both COM objects even when Save throws, and the exception
        // still propagates to Install.
        try { link.TargetPath = target; link.WorkingDirectory = Path.GetDirectoryName(target); link.IconLocation = target + ",0"; link.Description = Name; link.Save(); }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// An existing copy must be byte-identical to the running file, otherwise an IOException stops
    /// the install before any shortcut is made; an identical copy only has its shortcuts recreated
    /// and is relaunched.
    /// </summary>
    static void Install()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AlmeraBrewery", "0.3");
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "Almera.exe");
        if (!File.Exists(exe)) File.Copy(Application.ExecutablePath, exe);
        else if (!File.ReadAllBytes(exe).SequenceEqual(File.ReadAllBytes(Application.ExecutablePath))) throw new IOException("В папке установки уже есть другая версия программы.");
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe);
        // The copy's file name differs from the setup name, so when it starts, Main takes the
        // normal window path.
        Process.Start(exe);
    }
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // The installed copy is named Almera.exe, so only the setup file name leads here.
            if (Path.GetFileName(Application.ExecutablePath).Equals("AlmeraSetup.exe", StringComparison.OrdinalIgnoreCase)) { Install(); return; }
            // Runs before the window is built, so the folder exists when the Explorer button is
            // clicked.
            PrepareVault();
            Activity.Record("Главная", "Открыта программа");
            using var f = new Form(); f.Text = Name; f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); f.StartPosition = FormStartPosition.CenterScreen; f.BackColor = Color.FromArgb(245, 245, 247); f.ClientSize = new(730,570); f.MinimumSize = new(550,510); f.AutoScaleMode = AutoScaleMode.Dpi; f.Font=new("Segoe UI",11);
            var title = new Label { Dock=DockStyle.Top, Height=50, BackColor=Color.White, ForeColor=Color.FromArgb(28,56,47), Text="Главная", Padding=new(32,0,0,0), TextAlign=ContentAlignment.MiddleLeft};
            var body = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new(34,22,20,16)};
            var pic = new PictureBox{Size=new(104,104), SizeMode=PictureBoxSizeMode.Zoom };
            // Copying into a new Bitmap lets the resource stream and decoded image be disposed at
            // once, because an image from Image.FromStream needs its stream kept open.
            using (var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png"))
            using (var image=Image.FromStream(s!)) pic.Image=new Bitmap(image);
            var hero=new Panel{Height=166,BackColor=Color.FromArgb(29,65,54),Padding=new(24),Margin=new(0,0,0,20)};
            pic.Dock=DockStyle.Right;pic.Width=84;
            var heroText=new Label{Dock=DockStyle.Fill,Text="Северный\r\nхмель",ForeColor=Color.White,TextAlign=ContentAlignment.MiddleLeft,Font=new("Segoe UI Semibold",22)};
            hero.Controls.Add(heroText);hero.Controls.Add(pic);body.Controls.Add(hero);
            body.Controls.Add(new Label{ AutoSize=true,Text="Основные показатели",Font=new("Segoe UI Semibold",16),Margin=new(1,0,0,4)});
            var guidance=new Label{AutoSize=true,Text="Здесь будут важные данные о пивоварне. Напишите GPT, какие показатели вы хотите видеть на главной.",ForeColor=Color.FromArgb(70,82,76),Margin=new(1,0,0,16)};
            body.Controls.Add(guidance);
            var online=new Button{Text="Открыть веб-версию",AutoSize=true,Padding=new(8,3,8,3)};
            online.Click += (_,_)=>{ Process.Start(new ProcessStartInfo("https://brewery-app.example/"){UseShellExecute=true}); Activity.Record("Главная","Запрошена веб-версия"); };
            var integrations=new Button{Text="Интеграции",AutoSize=true,Padding=new(8,3,8,3)};integrations.Click+= (_,_)=>{Activity.Record("Интеграции","Открыто меню");using var c=new Connections();c.ShowDialog(f);};
            body.Controls.Add(online);body.Controls.Add(integrations);
            var files=new Button{Text="Открыть папку пивоварни",AutoSize=true,Padding=new(8,3,8,3)};
            // Quoting the path keeps it as one Explorer argument even if it contains spaces.
            files.Click += (_,_)=>{Process.Start("explorer.exe", "\"" + Vault + "\"");};
            body.Controls.Add(files);
            // A second handler on the same button, so the activity is recorded after Explorer is
            // started.
            files.Click += (_,_)=>{Activity.Record("Документы","Открыта папка");};
            var journal=new Button{Text="Журнал активности"};
            journal.Click += (_,_)=>{Activity.Record("Журнал активности","Открыт журнал");Activity.Show(f);};
            body.Controls.Add(journal);
            Button[] lines = new Button[] { online, integrations, files, journal };
            // Replaces the AutoSize and Padding set earlier, so every button gets a fixed 47-pixel
            // height and the same style.
            foreach(var l in lines){l.AutoSize=false;l.Height=47;l.FlatStyle=FlatStyle.Flat;l.FlatAppearance.BorderColor=Color.FromArgb(214,222,216);l.BackColor=Color.White;l.ForeColor=Color.FromArgb(31,68,54);l.TextAlign=ContentAlignment.MiddleLeft;l.Cursor=Cursors.Hand;l.Padding=new(16,0,0,0);l.Margin=new(0,3,0,3);}
            // With a body client width of 730 and horizontal padding of 54, the width is
            // 730-54-6=670, and it never falls below 250; the guidance label wraps at that width,
            // and the hero gets corners made from 32-pixel arcs, with the previous region disposed
            // after it is replaced.
            Action resize=()=>{int w=Math.Max(250,body.ClientSize.Width-body.Padding.Horizontal-6);hero.Width=journal.Width=files.Width=integrations.Width=online.Width=w;guidance.MaximumSize=new(w,0);using var p=new System.Drawing.Drawing2D.GraphicsPath();int d=32,h=hero.Height;p.AddArc(0,0,d,d,180,90);p.AddArc(w-d,0,d,d,270,90);p.AddArc(w-d,h-d,d,d,0,90);p.AddArc(0,h-d,d,d,90,90);p.CloseFigure();var old=hero.Region;hero.Region=new(p);old?.Dispose();};
            body.ClientSizeChanged += (_,_)=>resize();
            // The fill panel is added before the top-docked title so the title takes its strip and
            // the panel fills the rest; resize runs once before the form is shown, and the logo
            // bitmap is disposed after the window closes.
            f.Controls.Add(body);f.Controls.Add(title);resize();Application.Run(f);pic.Image.Dispose();
        }
        catch(Exception ex){ MessageBox.Show(ex.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}

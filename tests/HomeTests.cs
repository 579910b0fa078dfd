/*
 * Runs home-screen parts of the program against the sandboxed folders: vault preparation,
 * self-install, the activity journal, the InspectDalion XML summary and saved sheet profiles. Each
 * test works on real files under Sandbox.Root and Sandbox.Data, and reaches private statics of
 * Brewery through Sandbox.Static and Sandbox.Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class HomeTests
{
    public HomeTests() { _ = Sandbox.Root; }

    /// <summary>
    /// Read through reflection because the field is private. Sandbox has already pointed it at a
    /// folder under Root.
    /// </summary>
    static string Vault => (string)Sandbox.Static(typeof(Brewery), "Vault").GetValue(null);
    static string ActivityHome => Path.Combine(Sandbox.Data, "AlmeraBrewery", "Activity");

    [Fact]
    public void HomeStartPreparesTheVaultAndKeepsAnExistingNote()
    {
        Sandbox.Call(typeof(Brewery), "PrepareVault");
        string note = Path.Combine(Vault, "Память", "Главная.md");
        Assert.StartsWith("# Северный хмель", File.ReadAllText(note));
        Assert.True(Directory.Exists(Path.Combine(Vault, "Документы")));
        File.WriteAllText(note, "мои заметки");
        // A second PrepareVault leaves the edited note alone, so preparation does not overwrite an
        // existing note.
        Sandbox.Call(typeof(Brewery), "PrepareVault");
        Assert.Equal("мои заметки", File.ReadAllText(note));
    }

    [Fact]
    public void SetupCopiesItselfAndRefusesAnotherVersion()
    {
        // Install target for version 0.3. Deleting it first makes the run start from an empty
        // slot.
        string copy = Path.Combine(Sandbox.Data, "Programs", "AlmeraBrewery", "0.3", "Almera.exe");
        if (File.Exists(copy)) File.Delete(copy);
        // The copy lands first; Mono has no WScript.Shell, so the shortcut step fails after it.
        Assert.IsType<NotImplementedException>(Record.Exception(() => Sandbox.Call(typeof(Brewery), "Install")));
        // The copy is byte for byte the running executable.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(copy));
        // When the same slot holds different bytes, Install refuses with an IOException instead of
        // overwriting.
        File.WriteAllBytes(copy, new byte[] { 1, 2, 3 });
        var refused = Assert.IsType<IOException>(Record.Exception(() => Sandbox.Call(typeof(Brewery), "Install")));
        Assert.Equal("В папке установки уже есть другая версия программы.", refused.Message);
    }

    [Fact]
    public void JournalQueuesEventsAndCopiesThemToTheChosenSharedFolder()
    {
        string shared = Path.Combine(Sandbox.Root, "Ольховская мастерская");
        Directory.CreateDirectory(shared);
        Directory.CreateDirectory(ActivityHome);
        // directory.txt holds the path of the shared folder the journal copies into.
        File.WriteAllText(Path.Combine(ActivityHome, "directory.txt"), shared);
        Activity.Record("Главная", "Открыта программа");
        // Record queues each event as a JSON file under Events; the one holding this text is
        // picked out.
        string queued = Directory.GetFiles(Path.Combine(ActivityHome, "Events"), "*.json").Single(f => File.ReadAllText(f).Contains("Открыта программа"));
        // The same file name appears in the shared folder's Журнал активности subfolder.
        Assert.True(File.Exists(Path.Combine(shared, "Журнал активности", Path.GetFileName(queued))));
        Directory.Delete(shared, true);
        // Once the chosen folder is gone, Shared() returns null.
        Assert.Null(Activity.Shared());
        // Removed so other tests see no shared folder.
        File.Delete(Path.Combine(ActivityHome, "directory.txt"));
    }

    [Fact]
    public void DalionCountsObjectTypesSortedAndRefusesADtd()
    {
        string file = Path.Combine(Sandbox.Root, "dalion.xml");
        File.WriteAllText(file, "<Выгрузка><Справочник.Товары/><Документ.Продажа/><Объект Тип=\"Документ.Продажа\"/><Объект/></Выгрузка>");
        string n = Environment.NewLine;
        // Dotted element names and Тип attributes are counted, and a bare Объект counts under its
        // own name, so Документ.Продажа gets 2. Lines are sorted by name. Only the heading ends in
        // \r\n; the rest end in Environment.NewLine.
        Assert.Equal("Состав файла выгрузки\r\nДокумент.Продажа — 2" + n + "Объект — 1" + n + "Справочник.Товары — 1" + n, Connections.InspectDalion(file));
        File.WriteAllText(file, "<Выгрузка><Товар/></Выгрузка>");
        // With no dotted names and no Объект elements, a fixed message replaces the table.
        Assert.Equal("XML прочитан. Объекты обмена 1С в поддерживаемом формате не найдены.", Connections.InspectDalion(file));
        File.WriteAllText(file, "<!DOCTYPE a [<!ENTITY b \"c\">]><a>&b;</a>");
        // A document with a DTD is refused with XmlException, and &b; is not expanded.
        Assert.Throws<System.Xml.XmlException>(() => Connections.InspectDalion(file));
    }

    [Fact]
    public void GoogleProfilesSaveAndLoadBackWithTheirRules()
    {
        // The boxes hold the book, the range and the token, in that order.
        var boxes = new List<TextBox> { new TextBox(), new TextBox(), new TextBox() };
        using var form = new Form();
        var profiles = new SheetProfiles(boxes);
        form.Controls.Add(profiles);
        form.Show();
        var title = profiles.Controls.OfType<TextBox>().Single();
        var status = profiles.Controls.OfType<Label>().Last();
        void Press(string text) => profiles.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

        title.Text = "Продажи"; boxes[0].Text = "ABC"; boxes[1].Text = "Лист1!A1:B5";
        Press("Сохранить");
        // Saving a new profile without a token is refused with a prompt.
        Assert.Equal("Введите токен для нового подключения.", status.Text);
        boxes[2].Text = "token-1";
        Press("Сохранить");
        Press("Новое");
        title.Text = "продажи"; boxes[0].Text = "DEF"; boxes[1].Text = "*"; boxes[2].Text = "token-2";
        Press("Сохранить");
        // Names are compared ignoring case, so продажи clashes with Продажи.
        Assert.Equal("Это название уже используется.", status.Text);

        // A fresh SheetProfiles lists the saved profile, so saved profiles outlive the instance
        // that saved them.
        var reopened = new SheetProfiles(boxes);
        form.Controls.Add(reopened);
        var choices = reopened.Controls.OfType<ComboBox>().Single();
        choices.SelectedIndex = 0;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the protected
        // handler is invoked directly to act as the user's choice.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(choices, new object[] { EventArgs.Empty });
        // Loading puts the first profile's values back into the boxes.
        Assert.Equal(new[] { "ABC", "Лист1!A1:B5", "token-1" }, boxes.Select(b => b.Text));
    }
}

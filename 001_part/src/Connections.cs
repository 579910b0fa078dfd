/*
 * Builds a tabbed window that checks read access to several external data sources and inspects a
 * local exchange XML file. Add builds each credentials tab. On click it copies the field values,
 * creates a fresh HttpClient, and passes both to one reader method, whose returned summary is
 * shown under the button. Readers set the Authorization header on that client themselves, so
 * headers never carry over between checks. Field hints and help links come from IntegrationHelp
 * tables keyed by tab name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
/// <summary>
/// Every reader shares one serializer, and tabs appear in the order the constructor adds them.
/// </summary>
sealed class Connections:Form{
 readonly TabControl pages=new TabControl{Dock=DockStyle.Fill};readonly JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// The int array lists zero-based indexes of fields to mask and to wipe after a check: for
 /// example, {1,2} masks the second and third boxes.
 /// </summary>
 public Connections(){Text="Интеграции · Завод «Образец»";ClientSize=new Size(740,650);MinimumSize=new Size(560,460);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterParent;Controls.Add(pages);
  Add("1С",new[]{"Адрес опубликованного сервиса OData (HTTPS)","Логин 1С","Пароль 1С"},new[]{2},ReadOneC);
  Add("iiko",new[]{"ID приложения","Секрет приложения","API-ключ организации"},new[]{1,2},ReadIiko);
  Add("Google Таблицы",new[]{"ID таблицы","Диапазон, например Лист1!A1:B5","Токен OAuth с доступом на чтение"},new[]{2},ReadSheet);
  Add("Точка",new[]{"Код клиента нужного юрлица (customerCode)","Токен с правом чтения счетов этого юрлица"},new[]{1},ReadBank);
  TabPage dalion=new TabPage("ДАЛИОН");var result=new Label{Dock=DockStyle.Fill,Padding=new Padding(16),Text="Выберите XML-файл штатной выгрузки ДАЛИОН для 1С:Бухгалтерии. Здесь можно проверить состав перед настройкой обмена."};
  var choose=new Button{Text="Проверить XML выгрузки",Dock=DockStyle.Top,Height=42};
  // Only parse, I/O and access errors become messages here; any other exception from InspectDalion
  // escapes the click handler.
  choose.Click+=delegate{using(var dlg=new OpenFileDialog{Filter="Выгрузка XML (*.xml)|*.xml",CheckFileExists=true}){if(dlg.ShowDialog(this)==DialogResult.OK)try{result.Text=InspectDalion(dlg.FileName);}catch(XmlException){result.Text="Файл не удалось разобрать как безопасный XML.";}catch(IOException){result.Text="Файл недоступен для чтения.";}catch(UnauthorizedAccessException){result.Text="Нет доступа к файлу.";}}};
  // The hint is the first entry of this tab's IntegrationHelp.Fields list.
  var hint=new Label{Dock=DockStyle.Top,AutoSize=true,MaximumSize=new Size(625,0),Padding=new Padding(16,12,16,12),Text=IntegrationHelp.Fields["ДАЛИОН"][0]};
  var dalionLink=SourceLink("ДАЛИОН");dalionLink.Dock=DockStyle.Bottom;dalion.Controls.Add(result);dalion.Controls.Add(choose);dalion.Controls.Add(hint);dalion.Controls.Add(dalionLink);pages.TabPages.Add(dalion);}
 /// <summary>
 /// Streams the file with DTDs prohibited, no resolver, and a cap of 128*1024*1024 = 134,217,728
 /// characters. An element named Объект is counted under its Тип attribute, or under Объект when
 /// that attribute is absent. Elements whose name starts with Документ. or Справочник. are counted
 /// under that name, and all others are skipped. For example, two Объект with Тип="X" plus one
 /// Документ.Y give lines "X — 2" and "Документ.Y — 1", ordered by the dictionary's default
 /// comparer.
 /// </summary>
 internal static string InspectDalion(string path){var types=new SortedDictionary<string,int>();using(var reader=XmlReader.Create(path,new XmlReaderSettings{XmlResolver=null,DtdProcessing=DtdProcessing.Prohibit,MaxCharactersInDocument=128*1024*1024})){while(reader.Read()){if(reader.NodeType!=XmlNodeType.Element)continue;string kind=reader.LocalName;if(kind=="Объект")kind=reader.GetAttribute("Тип")??"Объект";else if(!kind.StartsWith("Документ.")&&!kind.StartsWith("Справочник."))continue;int count;types.TryGetValue(kind,out count);types[kind]=count+1;}}if(types.Count==0)return "XML прочитан. Объекты обмена 1С в поддерживаемом формате не найдены.";var text=new StringBuilder("Состав файла выгрузки\r\n");foreach(var item in types)text.AppendLine(item.Key+" — "+item.Value);return text.ToString();}
 /// <summary>
 /// The URL is looked up only when the link is clicked, so a name missing from
 /// IntegrationHelp.Links fails at click time, not at construction.
 /// </summary>
 static LinkLabel SourceLink(string name){var link=new LinkLabel{Text=name=="Google Таблицы"?"Открыть Google OAuth Playground":"Открыть инструкцию поставщика",AutoSize=true,Margin=new Padding(3,10,3,8)};link.LinkClicked+=delegate{Process.Start(new ProcessStartInfo(IntegrationHelp.Links[name]){UseShellExecute=true});};return link;}
 /// <summary>
 /// inputs.Count is read before the box is appended, so it equals the zero-based field index, used
 /// both to test the secret list and to pick the hint. IntegrationHelp.Fields[name] must therefore
 /// have at least as many entries as labels. On the Sheets tab, a SheetProfiles control over the
 /// same inputs moves to the top, and a button right after the range box writes the * marker that
 /// ReadSheet treats as the whole workbook.
 /// </summary>
 void Add(string name,string[] labels,int[] secrets,Func<HttpClient,string[],Task<string>> read){var page=new TabPage(name);var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(16)};var inputs=new List<TextBox>();foreach(var text in labels){panel.Controls.Add(new Label{Text=text,AutoSize=true});var input=new TextBox{Width=510,UseSystemPasswordChar=Array.IndexOf(secrets,inputs.Count)>=0};panel.Controls.Add(input);panel.Controls.Add(new Label{Text=IntegrationHelp.Fields[name][inputs.Count],AutoSize=true,MaximumSize=new Size(520,0),ForeColor=Color.FromArgb(66,83,75),Margin=new Padding(3,3,3,14)});inputs.Add(input);}if(name=="Google Таблицы"){var profiles=new SheetProfiles(inputs);panel.Controls.Add(profiles);panel.Controls.SetChildIndex(profiles,0);var full=new Button{Text="Весь диапазон · все листы",AutoSize=true};full.Click+=delegate{inputs[1].Text="*";};panel.Controls.Add(full);panel.Controls.SetChildIndex(full,panel.Controls.GetChildIndex(inputs[1])+1);}var run=new Button{Text="Проверить чтение",AutoSize=true};var result=new Label{Text="Данные доступа используются только для этой проверки.",AutoSize=true,MaximumSize=new Size(540,0)};
 // Values are copied before any await, and a blank field stops the check before a request.
 // Disabling the button prevents overlapping checks. Redirects and cookies are off, the timeout is
 // 20 s, and responses are capped at 4,194,304 bytes. Activity.Record runs only on success.
 // Readers throw ArgumentException for bad input, while cast, key and format errors fall to the
 // last catch. The finally block clears secret boxes on every tab except Sheets, whatever the
 // outcome.
 run.Click+=async delegate{var values=inputs.ConvertAll(x=>x.Text).ToArray();if(Array.Exists(values,string.IsNullOrWhiteSpace)){result.Text="Заполните все поля.";return;}run.Enabled=false;result.Text="Проверяем…";try{using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(20),MaxResponseContentBufferSize=4*1024*1024})result.Text=await read(client,values);Activity.Record(name,"Проверка чтения выполнена");}catch(ArgumentException){result.Text="Проверьте адрес и формат полей.";}catch(TaskCanceledException){result.Text="Сервис не ответил за 20 секунд.";}catch(HttpRequestException x){result.Text="Запрос не выполнен. "+x.Message;}catch(Exception){result.Text="Ответ не соответствует формату сервиса.";}finally{if(name!="Google Таблицы")foreach(var index in secrets)inputs[index].Clear();run.Enabled=true;}};
 panel.Controls.Add(SourceLink(name));panel.Controls.Add(run);panel.Controls.Add(result);page.Controls.Add(panel);pages.TabPages.Add(page);}
 /// <summary>
 /// The address must be absolute https with no user info, query or fragment. Trailing slashes are
 /// trimmed before appending, so a/b/ becomes a/b/$metadata. Credentials are login:password in
 /// UTF-8, Base64-encoded for Basic auth. A root other than Edmx throws FormatException, and the
 /// count covers EntitySet elements in any namespace.
 /// </summary>
 async Task<string> ReadOneC(HttpClient client,string[] v){Uri service;if(!Uri.TryCreate(v[0].Trim(),UriKind.Absolute,out service)||service.Scheme!="https"||service.UserInfo!=""||service.Query!=""||service.Fragment!="")throw new ArgumentException();var metadata=new Uri(service.AbsoluteUri.TrimEnd('/')+"/$metadata");client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Basic",Convert.ToBase64String(Encoding.UTF8.GetBytes(v[1]+":"+v[2])));var doc=new XmlDocument{XmlResolver=null};var bytes=await client.GetByteArrayAsync(metadata);using(var stream=new MemoryStream(bytes))using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))doc.Load(reader);if(doc.DocumentElement==null||doc.DocumentElement.LocalName!="Edmx")throw new FormatException();return "Прочитана схема 1С. Доступно наборов данных: "+doc.GetElementsByTagName("EntitySet","*").Count+".";}
 /// <summary>
 /// A non-success status throws HttpRequestException, whose message the click handler shows.
 /// </summary>
 async Task<IDictionary<string,object>> IikoRequest(HttpClient client,string path,object body){using(var content=new StringContent(json.Serialize(body),Encoding.UTF8,"application/json"))using(var response=await client.PostAsync("https://api-ru.iiko.services/"+path,content)){response.EnsureSuccessStatusCode();return json.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());}}
 /// <summary>
 /// The token from the first call becomes the client's Bearer header, so the second call depends on
 /// it. The empty dictionary serializes to {}, and a missing key surfaces as the generic format
 /// message.
 /// </summary>
 async Task<string> ReadIiko(HttpClient client,string[] v){var token=await IikoRequest(client,"api/v2/access_token",new {appId=v[0],appSecret=v[1],apiKey=v[2]});client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",(string)token["token"]);var orgs=await IikoRequest(client,"api/1/organizations",new Dictionary<string,string>());return "Организаций, доступных в iiko: "+((ICollection)orgs["organizations"]).Count+".";}
 /// <summary>
 /// The header is set before the * branch so both paths use it. ID and range are each escaped as
 /// one path segment, so ! and : are encoded. A reply without range counts as malformed, and a
 /// missing values key reports zero rows.
 /// </summary>
 async Task<string> ReadSheet(HttpClient client,string[] v){var range=v[1].Trim();client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",v[2]);if(range=="*")return await ReadWorkbook(client,v[0].Trim());var url="https://sheets.googleapis.com/v4/spreadsheets/"+Uri.EscapeDataString(v[0].Trim())+"/values/"+Uri.EscapeDataString(range);var values=json.Deserialize<Dictionary<string,object>>(await client.GetStringAsync(url));if(!values.ContainsKey("range"))throw new FormatException();return "Диапазон прочитан. Строк с данными: "+(values.ContainsKey("values")?((ICollection)values["values"]).Count:0)+".";}
 /// <summary>
 /// Only accounts whose customerCode matches ordinally are kept. A blank accountId throws, and the
 /// set makes an account seen on two pages count once.
 /// </summary>
 internal static void CollectBankAccounts(IDictionary<string,object> data,string company,HashSet<string> ids){foreach(IDictionary<string,object> account in (IEnumerable)data["Account"])if(string.Equals((string)account["customerCode"],company,StringComparison.Ordinal)){var id=(string)account["accountId"];if(string.IsNullOrWhiteSpace(id))throw new FormatException();ids.Add(id);}}
 /// <summary>
 /// The company code must be one to nine digits. Each page, including next links resolved against
 /// the current URL, must keep https, the fixed host, the default port, no user info and the same
 /// path, and must not repeat, which ends loops. expected is the largest totalPages seen, starting
 /// at 1. For example, totalPages 3 with no next link after page 2 leaves 2 &lt; 3 and reports a
 /// partial list.
 /// </summary>
 async Task<string> ReadBank(HttpClient client,string[] v){var company=v[0].Trim();if(company.Length>9||!Regex.IsMatch(company,"^[0-9]+$"))throw new ArgumentException();var ids=new HashSet<string>(StringComparer.Ordinal);var visited=new HashSet<string>(StringComparer.Ordinal);var current=new Uri("https://enter.tochka.com/uapi/open-banking/v1.0/accounts");client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",v[1]);var expected=1;object next;do{if(current.Scheme!="https"||current.Host!="enter.tochka.com"||!current.IsDefaultPort||current.UserInfo!=""||current.AbsolutePath!="/uapi/open-banking/v1.0/accounts"||!visited.Add(current.AbsoluteUri))throw new FormatException();var body=json.Deserialize<Dictionary<string,object>>(await client.GetStringAsync(current));CollectBankAccounts((IDictionary<string,object>)body["Data"],company,ids);var meta=(IDictionary<string,object>)body["Meta"];expected=Math.Max(expected,Convert.ToInt32(meta["totalPages"]));var links=(IDictionary<string,object>)body["Links"];current=links.TryGetValue("next",out next)&&!string.IsNullOrEmpty(next as string)?new Uri(current,(string)next):null;}while(current!=null);if(visited.Count<expected)return "Банк вернул только часть списка. Количество счетов не подтверждено.";return ids.Count==0?"Доступных счетов выбранного юрлица в ответе нет.":("Счетов выбранного юрлица: "+ids.Count+".");}
 /// <summary>
 /// Sheets without gridProperties are skipped and not counted. Titles are quoted with inner quotes
 /// doubled: Q1's becomes 'Q1''s'. Rows are read in 500-row blocks, so rowCount 1200 gives 1:500,
 /// 501:1000 and 1001:1200. cells counts returned rows holding at least one value.
 /// </summary>
 async Task<string> ReadWorkbook(HttpClient client,string id){var root="https://sheets.googleapis.com/v4/spreadsheets/"+Uri.EscapeDataString(id);var meta=json.Deserialize<Dictionary<string,object>>(await client.GetStringAsync(root+"?fields=sheets(properties(title,sheetType,gridProperties(rowCount,columnCount)))"));int sheets=0;long cells=0;foreach(IDictionary<string,object> sheet in (IEnumerable)meta["sheets"]){var p=(IDictionary<string,object>)sheet["properties"];if(!p.ContainsKey("gridProperties"))continue;var grid=(IDictionary<string,object>)p["gridProperties"];int rows=Convert.ToInt32(grid["rowCount"]);string title="'"+((string)p["title"]).Replace("'","''")+"'";for(int first=1;first<=rows;first+=500){string range=title+"!"+first+":"+Math.Min(rows,first+499);var values=json.Deserialize<Dictionary<string,object>>(await client.GetStringAsync(root+"/values/"+Uri.EscapeDataString(range)));if(values.ContainsKey("values"))foreach(ICollection row in (IEnumerable)values["values"])if(row.Count>0)cells++;}sheets++;}return "Прочитано листов: "+sheets+". Строк со значениями: "+cells+".";}
}

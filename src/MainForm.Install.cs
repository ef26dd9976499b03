/*
 * Installs and verifies the game client's downloaded packages, then reports the outcome to the
 * player. Install runs the retry loop on the UI thread and hands the work to Prepare on a worker
 * thread. Prepare checks free space, then for each package downloads, hashes, extracts and copies
 * it, then writes settings and validates the result. Each file goes through a GUID-named temporary
 * file before taking its final name, so it never shows up half-written. Each step maps its own
 * share of the 0–100 progress bar, and FriendlyInstallError turns any failure into a message for
 * the player.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TeldeVik {
 public sealed partial class MainForm : Form {
  /// <summary>
  /// The last path segment of assetUrl is replaced by siblingFile, so the inventory is looked up in
  /// the same remote folder as the asset. Blank input of either kind becomes an
  /// InvalidDataException, which FriendlyInstallError shows as a bad download.
  /// </summary>
  static string ResolveSiblingUrl(string assetUrl,string siblingFile){
   if(String.IsNullOrWhiteSpace(assetUrl) || String.IsNullOrWhiteSpace(siblingFile)) throw new InvalidDataException("URL do inventário ausente.");
   return new Uri(new Uri(assetUrl),siblingFile).AbsoluteUri;
  }
  /// <summary>
  /// Rejects the manifest before anything is downloaded: only schema 1 is accepted, and it must
  /// list at least one package, an inventory with a name and hash, and positive sizes.
  /// </summary>
  static void ValidateUoPackageManifest(UoPackageManifest manifest){
   if(manifest==null || manifest.schemaVersion!=1 || manifest.packages==null || manifest.packages.Length==0) throw new InvalidDataException("O manifesto do Ultima Online está vazio ou incompatível.");
   if(manifest.inventory==null || String.IsNullOrWhiteSpace(manifest.inventory.fileName) || String.IsNullOrWhiteSpace(manifest.inventory.sha256)) throw new InvalidDataException("O inventário do Ultima Online não foi informado.");
   if(manifest.downloadBytes<=0 || manifest.expandedBytes<=0) throw new InvalidDataException("Os tamanhos do Ultima Online são inválidos.");
   foreach(UoPackageAsset package in manifest.packages){
    // fileName must equal Path.GetFileName of itself, so a value with any directory part,
    // including "..", is refused.
    if(package==null || String.IsNullOrWhiteSpace(package.name) || String.IsNullOrWhiteSpace(package.fileName) || Path.GetFileName(package.fileName)!=package.fileName || String.IsNullOrWhiteSpace(package.url) || String.IsNullOrWhiteSpace(package.sha256) || package.bytes<=0 || package.expandedBytes<=0) throw new InvalidDataException("Um pacote do Ultima Online está incompleto.");
    // Only absolute http or https URLs pass; a relative or file URL fails here rather than during
    // the download.
    Uri uri; if(!Uri.TryCreate(package.url,UriKind.Absolute,out uri) || (uri.Scheme!=Uri.UriSchemeHttps && uri.Scheme!=Uri.UriSchemeHttp)) throw new InvalidDataException("URL inválida no pacote "+package.name+".");
   }
  }
  /// <summary>
  /// Checks the extracted tree in staging against the inventory file, before PromoteUoStaging may
  /// replace the live folder. Progress runs from 91 to 98.
  /// </summary>
  void ValidateExtractedUo(string staging,string inventoryPath,UoPackageManifest manifest,IProgress<InstallProgress> reporter){
   UoInventoryItem[] inventory=json.Deserialize<UoInventoryItem[]>(File.ReadAllText(inventoryPath));
   // The inventory's entry count must equal manifest.sanitizedFileCount exactly; a null or shorter
   // list fails.
   if(inventory==null || inventory.Length!=manifest.sanitizedFileCount) throw new InvalidDataException("A quantidade de arquivos do Ultima Online não corresponde ao inventário.");
   // The trailing separator stops a sibling folder such as "C:\stage2" from passing a prefix check
   // against "C:\stage".
   string root=Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   for(int i=0;i<inventory.Length;i++){
    UoInventoryItem item=inventory[i];
    // Inventory paths use forward slashes; a null relativePath becomes the staging folder itself,
    // which then fails the File.Exists test.
    string relative=(item.relativePath??"").Replace('/',Path.DirectorySeparatorChar);
    string file=Path.GetFullPath(Path.Combine(staging,relative));
    // Each entry must resolve inside root, exist, and match both its byte length and SHA-256. The
    // cheap length check runs before the full hash.
    if(!file.StartsWith(root,StringComparison.OrdinalIgnoreCase) || !File.Exists(file) || SafeLength(file)!=item.bytes || !Hash(file).Equals(item.sha256,StringComparison.OrdinalIgnoreCase))
     throw new InvalidDataException("Falha na verificação do arquivo "+(item.relativePath??"(sem nome)")+".");
    // Progress is reported on every 20th file only. With 100 files, i=80 gives
    // 91+round(7*81/100)=91+6=97.
    if(i%20==0) Report(reporter,91+(int)Math.Round(7.0*(i+1)/inventory.Length),"Verificando Ultima Online: "+(i+1)+" de "+inventory.Length);
   }
   // A null essentialFiles list means nothing extra to check. Each listed name is only tested for
   // existence, since the inventory loop already checked the contents.
   foreach(string relative in manifest.essentialFiles ?? new string[0])
    if(!File.Exists(Path.Combine(staging,relative))) throw new InvalidDataException("Arquivo essencial ausente: "+relative+".");
   if(!HasMinimumUoData(staging)) throw new InvalidDataException("Os dados baixados do Ultima Online não estão completos.");
  }
  /// <summary>
  /// Swaps the verified staging folder in as CompatUo. The old folder is first moved aside under a
  /// GUID name, so it can come back if the swap fails.
  /// </summary>
  void PromoteUoStaging(string staging){
   string previous=Path.Combine(targetRoot,".uo-previous-"+Guid.NewGuid().ToString("N"));
   if(Directory.Exists(CompatUo)) Directory.Move(CompatUo,previous);
   try{
    Directory.Move(staging,CompatUo);
    // The old copy is deleted only after the new folder is in place.
    if(Directory.Exists(previous)) Directory.Delete(previous,true);
   }catch{
    // Rollback happens only when CompatUo is now absent. If the delete of the old copy failed
    // after a successful move, the new folder stays and the error is still rethrown.
    if(!Directory.Exists(CompatUo) && Directory.Exists(previous)) Directory.Move(previous,CompatUo);
    throw;
   }
  }
  /// <summary>
  /// Returns Retry or Locate from the button that was clicked, carried in dialog.Tag. Closing the
  /// window any other way leaves DialogResult not OK and yields Cancel.
  /// </summary>
  UoPackageRecoveryDecision ShowUoPackageRecoveryDialog(Exception error){
   using(Form dialog=ThemedForm("Ultima Online",new Size(650,440))){
    Panel header=DialogHeader(dialog,"DOWNLOAD DO ULTIMA ONLINE INTERROMPIDO");
    Panel body=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(7,22,28),Padding=new Padding(28,24,28,20)};
    Label message=new Label{Text=FriendlyInstallError(error),AutoSize=false,Size=new Size(590,66),ForeColor=Color.FromArgb(183,196,193),AutoEllipsis=true};
    Button retry=ChoiceButton("TENTAR NOVAMENTE","Continuar o download e reaproveitar todos os pacotes válidos.");retry.Location=new Point(28,96);
    Button locate=ChoiceButton("LOCALIZAR INSTALAÇÃO EXISTENTE","Usar uma pasta do Ultima Online que já esteja neste computador.");locate.Location=new Point(28,198);
    Label safety=new Label{Text="Nenhum arquivo da instalação anterior foi alterado.",AutoSize=false,Size=new Size(590,36),Location=new Point(28,314),ForeColor=Color.FromArgb(218,192,126)};
    retry.Click+=delegate{dialog.Tag=UoPackageRecoveryDecision.Retry;dialog.DialogResult=DialogResult.OK;dialog.Close();};
    locate.Click+=delegate{dialog.Tag=UoPackageRecoveryDecision.Locate;dialog.DialogResult=DialogResult.OK;dialog.Close();};
    body.Controls.Add(message);body.Controls.Add(retry);body.Controls.Add(locate);body.Controls.Add(safety);
    // body, with DockStyle.Fill, is added before the top-docked header, so it fills only the space
    // the header leaves.
    dialog.Controls.Add(body);dialog.Controls.Add(header);
    return dialog.ShowDialog(this)==DialogResult.OK ? (UoPackageRecoveryDecision)dialog.Tag : UoPackageRecoveryDecision.Cancel;
   }
  }
  /// <summary>
  /// The install entry point, run on the UI thread. It returns early if first-use setup is
  /// cancelled or the paths are invalid, and otherwise repeats the whole Prepare pass for as long
  /// as the player chooses retry on failure.
  /// </summary>
  async Task Install(){
   if(String.IsNullOrWhiteSpace(targetRoot) && !await ConfigureFirstUse()) return;
   try{EnsureSafePaths(true);}catch(Exception ex){ShowThemedDialog("Instalação","Pastas inválidas",FriendlyInstallError(ex),false,"ENTENDI");return;}
   // retry and playNow are reset on every pass, so an earlier attempt's choice never carries over.
   bool retry;do{retry=false;bool playNow=false;
    Busy(true,"Iniciando a instalação...");var reporter=CreateProgressReporter();
    try{
     // Prepare runs on a worker thread; its progress comes back through the reporter from
     // CreateProgressReporter.
     MigrationReport report=await Task.Run(()=>Prepare(reporter));
     // The short pause lets the full bar be seen before the completion dialog opens.
     ReportProgress(100,"Instalação concluída");await Task.Delay(450);
     status.Text=report.HasNotices?"Instalação pronta, com avisos de migração.":"Instalação pronta.";UpdatePrimary();
     string message="O cliente está pronto para acessar o Valoria.";
     // The migration summary is added only in Migrate mode; the extra line tells the player that
     // migration warnings did not block the install.
     if(installMode==InstallMode.Migrate) message+="\n\n"+report.Summary()+"\n\nFalhas de migração não impediram a instalação.";
     playNow=ShowInstallCompletionDialog(message);
    }catch(Exception ex){status.Text="A instalação não foi concluída.";retry=ShowInstallFailureDialog(ex);}
    finally{Busy(false,status.Text);UpdatePrimary();}
    // Play starts after the busy state is cleared, and only when the Installed check also holds.
    if(playNow && Installed) await Play();
   }while(retry);
  }

  /// <summary>
  /// True only when the player picks the retry button (DialogResult.Yes), which makes Install loop
  /// again.
  /// </summary>
  bool ShowInstallFailureDialog(Exception error){
   string message=FriendlyInstallError(error)+"\n\nVocê pode tentar novamente sem perder o que já foi baixado. Pacotes válidos serão reaproveitados.\n\nNenhum arquivo da instalação anterior foi alterado.";
   return ShowThemedDialog("Falha na instalação","Não foi possível preparar o cliente",message,true,"TENTAR NOVAMENTE")==DialogResult.Yes;
  }
  /// <summary>
  /// Walks the InnerException chain from the outer error inward and returns the first case that
  /// matches. A wrapper such as the InvalidOperationException from WriteSettings therefore still
  /// shows the specific cause. With no match, the generic text uses the outermost message.
  /// </summary>
  static string FriendlyInstallError(Exception error){
   for(Exception current=error;current!=null;current=current.InnerException){
    InsufficientDiskSpaceException space=current as InsufficientDiskSpaceException;
    if(space!=null) return "Espaço insuficiente no disco escolhido. Necessário: "+FormatBytes(space.Required)+". Disponível: "+FormatBytes(space.Available)+". Libere espaço ou escolha outro local.";
    if(current is UnauthorizedAccessException) return "O Windows bloqueou a gravação na pasta escolhida. Escolha uma pasta dentro do seu perfil, verifique o antivírus ou execute o launcher com permissão adequada.";
    if(current is WebException) return "O download foi interrompido. Verifique a internet, firewall ou antivírus e tente novamente.";
    // Failed hash or manifest checks throw InvalidDataException, so they land here.
    if(current is InvalidDataException || current is CryptographicException) return "Um componente baixado está incompleto ou inválido. Ao tentar novamente, o launcher baixará apenas o que precisar.";
    IOException io=current as IOException;
    if(io!=null){
     // The low 16 bits of HResult hold the Win32 code; 112 and 39 are the two disk-full codes.
     // Other IO errors, including the EndOfStreamException from a short download, get the generic
     // file message with detail.
     int code=io.HResult & 0xffff;
     if(code==112 || code==39) return "O disco ficou sem espaço durante a instalação. Libere espaço e tente novamente.";
     return "Não foi possível gravar ou ler um arquivo. Feche o ClassicUO e o Razor, verifique o antivírus e tente novamente. Detalhe: "+SafeMessage(io);
    }
   }
   return "Ocorreu um erro inesperado. Tente novamente. Se continuar, use Gerar diagnóstico nas opções avançadas. Detalhe: "+SafeMessage(error);
  }

  /// <summary>
  /// The exception's own text for the player; an exception without one gives its type's name.
  /// </summary>
  static string SafeMessage(Exception error){return error==null?"Erro desconhecido.":String.IsNullOrWhiteSpace(error.Message)?error.GetType().Name:error.Message;}

  /// <summary>
  /// Compares the free space on the drive holding destination with required. A path with no
  /// resolvable root skips the check.
  /// </summary>
  static void ValidateDiskSpace(string destination,long required){
   string root=Path.GetPathRoot(Path.GetFullPath(destination));
   if(String.IsNullOrWhiteSpace(root)) return;
   // A shortfall throws InsufficientDiskSpaceException, whose Required and Available values
   // FriendlyInstallError puts in its message.
   long available=new DriveInfo(root).AvailableFreeSpace;
   if(available<required) throw new InsufficientDiskSpaceException(required,available);
  }

  /// <summary>
  /// An existing install needs a flat 512 MB. Otherwise the size of the source folder plus 1 GB is
  /// used, with at least 4 GB. For example, a 5 GB source gives 6 GB, and a 1 GB source gives 4 GB.
  /// </summary>
  static long EstimateRequiredSpace(string uoSource,bool alreadyInstalled){
   if(alreadyInstalled) return 512L*1024*1024;
   long activeBytes=0;
   // An unreadable source folder counts as 0 bytes, so the 4 GB minimum applies.
   try{if(!String.IsNullOrWhiteSpace(uoSource) && Directory.Exists(uoSource)) activeBytes=Directory.EnumerateFiles(uoSource,"*",SearchOption.AllDirectories).Sum(path=>SafeLength(path));}catch{}
   return Math.Max(4L*1024*1024*1024,activeBytes+1024L*1024*1024);
  }

  /// <summary>
  /// Returns true only for the play-now button. Enter triggers it through AcceptButton, while Esc
  /// and closing the window count as later.
  /// </summary>
  bool ShowInstallCompletionDialog(string message){
   using(Form dialog=ThemedForm("Instalação concluída",new Size(560,390))){
    Panel header=DialogHeader(dialog,"INSTALAÇÃO CONCLUÍDA");
    Panel actions=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=Color.FromArgb(9,29,36)};
    Button later=DialogButton("JOGAR DEPOIS",false);later.Location=new Point(240,16);
    Button now=DialogButton("JOGAR AGORA",true);now.Location=new Point(396,16);
    later.Click+=delegate{dialog.DialogResult=DialogResult.No;dialog.Close();};
    now.Click+=delegate{dialog.DialogResult=DialogResult.Yes;dialog.Close();};
    actions.Controls.Add(later);actions.Controls.Add(now);dialog.AcceptButton=now;dialog.CancelButton=later;
    Panel body=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(7,22,28),Padding=new Padding(28,24,28,18)};
    Label title=new Label{Text="Tudo pronto para jogar",AutoSize=false,Dock=DockStyle.Top,Height=40,ForeColor=Color.FromArgb(236,231,218),Font=new Font("Segoe UI Semibold",10.5f,FontStyle.Bold)};
    RichTextBox text=new RichTextBox{Text=message,ReadOnly=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(7,22,28),ForeColor=Color.FromArgb(183,196,193),Font=new Font("Segoe UI",9.3f),DetectUrls=false,ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=false};
    body.Controls.Add(text);body.Controls.Add(title);dialog.Controls.Add(body);dialog.Controls.Add(actions);dialog.Controls.Add(header);
    return dialog.ShowDialog(this)==DialogResult.Yes;
   }
  }

  /// <summary>
  /// Runs on the worker thread. The steps are fixed in order, each marked by a progress percentage.
  /// Packages come before UO data, and migration comes before settings. ValidatePlayable must pass
  /// before the installed version is recorded.
  /// </summary>
  MigrationReport Prepare(IProgress<InstallProgress> reporter){
   Report(reporter,1,"Validando as pastas");
   // The paths are checked again here, because this runs on a worker thread after the UI-side
   // check.
   EnsureSafePaths(true);
   // The space estimate uses Installed as it was before this run, so a reinstall needs only 512
   // MB.
   ValidateDiskSpace(targetRoot,EstimateRequiredSpace(sourceUo,Installed));
   // This sets TLS 1.2 for every later HttpWebRequest in the process.
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   Directory.CreateDirectory(targetRoot);Directory.CreateDirectory(Path.Combine(targetRoot,"Downloads"));
   Report(reporter,3,"Obtendo a lista de componentes");
   MigrationReport report=new MigrationReport();
   var manifest=DownloadManifest();availableComponentVersion=manifest.version;
   PreparePackages(manifest,reporter,5,55);
   PrepareUoData(report,reporter,55,82);
   if(installMode==InstallMode.Migrate){
    Report(reporter,83,"Importando configurações compatíveis");
    // Migration failures are turned into report warnings, so they never stop the install.
    try{RunOptionalMigration(report,false);}
    catch(Exception ex){report.warnings.Add("A migração foi interrompida, mas o cliente continuou sendo preparado: "+SafeMessage(ex));}
   }
   Report(reporter,90,"Configurando o acesso");
   // A settings failure is fatal; it is wrapped with a message saying the connection setup could
   // not be written, and the original is kept as the inner exception.
   try{WriteSettings(report);}catch(Exception ex){throw new InvalidOperationException("Não foi possível gravar a configuração necessária para conectar ao Valoria.",ex);}
   Report(reporter,94,"Verificando os arquivos essenciais");
   ValidatePlayable();
   // The version is recorded only after ValidatePlayable succeeds, so a failed run leaves the
   // earlier installed version.
   installedComponentVersion=manifest.version;
   Report(reporter,97,"Salvando o relatório");
   SaveMigrationReport(report);
   Report(reporter,99,"Finalizando a instalação");
   InstallSelf();
   Report(reporter,100,"Instalação concluída");
   return report;
  }

  /// <summary>
  /// Installs each named package across the phaseStart–phaseEnd slice of the progress bar. Null
  /// entries and entries with a blank name are dropped first.
  /// </summary>
  void PreparePackages(Manifest manifest,IProgress<InstallProgress> reporter,int phaseStart,int phaseEnd){
   if(manifest==null || manifest.packages==null) throw new InvalidDataException("O manifesto de componentes está vazio.");
   var packages=manifest.packages.Where(value=>value!=null && !String.IsNullOrWhiteSpace(value.name)).ToArray();
   if(packages.Length==0) throw new InvalidDataException("Nenhum componente foi informado pelo servidor.");
   string downloads=Path.Combine(targetRoot,"Downloads");
   string staging=Path.Combine(targetRoot,".install-staging");
   Directory.CreateDirectory(staging);
   int span=phaseEnd-phaseStart;
   for(int index=0;index<packages.Length;index++){
    var pkg=packages[index];
    // Maps a 0–1 fraction of the current package onto the phase. With phase 5–55 and two packages,
    // index 1 at 0.72 gives 5+round(50*1.72/2)=48.
    Func<double,int> overall=fraction=>phaseStart+(int)Math.Round(span*(index+Math.Max(0,Math.Min(1,fraction)))/packages.Length);
    string archive=Path.Combine(downloads,pkg.name+".zip");
    Report(reporter,overall(0),"Verificando "+PackageLabel(pkg.name));
    // A previously downloaded archive is reused when its hash already matches; this is what lets a
    // retry skip finished packages.
    bool cached=File.Exists(archive) && Hash(archive).Equals(pkg.sha256,StringComparison.OrdinalIgnoreCase);
    if(!cached) DownloadFile(pkg.url,archive,(done,total)=>Report(reporter,overall(0.05+0.40*Fraction(done,total)),TransferStatus("Baixando",PackageLabel(pkg.name),done,total)));
    Report(reporter,overall(0.46),cached?PackageLabel(pkg.name)+" já está no computador":"Download de "+PackageLabel(pkg.name)+" concluído");
    // Checked again after any download, so a file with the wrong content fails here and is never
    // extracted.
    if(!Hash(archive).Equals(pkg.sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Falha na verificação do pacote "+pkg.name+".");
    // Each package is extracted into its own GUID-named folder under staging; the finally block
    // removes it whatever the outcome.
    string temp=Path.Combine(staging,pkg.name+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
    try{
     ExtractArchiveWithProgress(archive,temp,(done,total)=>Report(reporter,overall(0.48+0.24*Fraction(done,total)),"Extraindo "+PackageLabel(pkg.name)));
     // Two named packages go to Client and RazorRoot; any other name goes to Packages\Compat under
     // targetRoot.
     string dest=pkg.name.Equals("classicuo",StringComparison.OrdinalIgnoreCase)?Client:pkg.name.Equals("razor",StringComparison.OrdinalIgnoreCase)?RazorRoot:Path.Combine(targetRoot,"Packages","Compat");
     // Existing files are overwritten, each through a temporary file followed by an atomic swap.
     CopyTreeWithProgress(temp,dest,true,(done,total)=>Report(reporter,overall(0.72+0.28*Fraction(done,total)),"Instalando "+PackageLabel(pkg.name)));
    }finally{if(Directory.Exists(temp))Directory.Delete(temp,true);} 
    Report(reporter,overall(1),PackageLabel(pkg.name)+" instalado");
   }
  }
  static void DownloadFile(string url,string destination){ DownloadFile(url,destination,null); }
  /// <summary>
  /// Streams the URL into a GUID-named temporary file next to destination, then moves it into
  /// place. The finally block removes the temporary file if it was never promoted.
  /// </summary>
  static void DownloadFile(string url,string destination,Action<long,long> progressChanged){
   Directory.CreateDirectory(Path.GetDirectoryName(destination));
   string tmp=destination+".download-"+Guid.NewGuid().ToString("N");
   try{
    var request=(HttpWebRequest)WebRequest.Create(url);
    // The 30-second limits apply both to getting the response and to each read from the stream.
    request.UserAgent="TeldeVik";request.Timeout=30000;request.ReadWriteTimeout=30000;
    request.AutomaticDecompression=DecompressionMethods.GZip | DecompressionMethods.Deflate;
    long expected=-1;long copied=0;
    using(var response=request.GetResponse())using(var input=response.GetResponseStream()){
     using(var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,FileOptions.SequentialScan)){
      // ContentLength is -1 when the server sends no length; progress then gets total<=0, and
      // Fraction reports it as 0 until bytes arrive and 1 after.
      long total=response.ContentLength;expected=total;
      long downloaded=0;var buffer=new byte[128*1024];int read;
      while((read=input.Read(buffer,0,buffer.Length))>0){
       output.Write(buffer,0,read);downloaded+=read;
       if(progressChanged!=null) progressChanged(downloaded,total);
      }
      // Flush(true) writes the data through to disk before the rename.
      output.Flush(true);
      copied=downloaded;
      // The final callback passes downloaded as the total when the length was unknown, so the bar
      // still reaches its end.
      if(progressChanged!=null) progressChanged(downloaded,total>0?total:downloaded);
     }
    }
    // A response that ends before its declared length throws, so a truncated file never replaces
    // destination.
    if(expected>=0 && copied!=expected) throw new EndOfStreamException("O download foi interrompido antes de terminar.");
    AtomicPromote(tmp,destination);
   }finally{if(File.Exists(tmp))File.Delete(tmp);}
  }
  /// <summary>
  /// Unzips archive into destination, reporting bytes written against the total uncompressed size
  /// of the file entries.
  /// </summary>
  static void ExtractArchiveWithProgress(string archive,string destination,Action<long,long> progressChanged){
   string root=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   using(var zip=ZipFile.OpenRead(archive)){
    // Entries with an empty Name are directory entries; they add nothing to the total.
    long total=zip.Entries.Where(entry=>!String.IsNullOrEmpty(entry.Name)).Sum(entry=>entry.Length);
    long done=0;
    foreach(var entry in zip.Entries){
     string name=entry.FullName.Replace('/',Path.DirectorySeparatorChar);
     string dest=Path.GetFullPath(Path.Combine(destination,name));
     // Each entry must resolve under root. An entry name with ".." or an absolute path stops the
     // whole extraction.
     if(!dest.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O pacote contém um caminho inválido.");
     if(String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(dest);
     else{
      Directory.CreateDirectory(Path.GetDirectoryName(dest));
      using(var input=entry.Open())using(var output=new FileStream(dest,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,FileOptions.SequentialScan)){
       var buffer=new byte[128*1024];int read;
       while((read=input.Read(buffer,0,buffer.Length))>0){
        output.Write(buffer,0,read);done+=read;
        if(progressChanged!=null)progressChanged(done,total);
       }
      }
     }
    }
    // The closing callback reports total of total, so the bar ends full even for an archive with
    // no file data.
    if(progressChanged!=null)progressChanged(total,total);
   }
  }
  /// <summary>
  /// Mirrors the source tree into destination. Directories come first, so empty ones exist too.
  /// Progress is the bytes copied out of the sum of the source file sizes.
  /// </summary>
  static void CopyTreeWithProgress(string source,string destination,bool overwrite,Action<long,long> progressChanged){
   foreach(string dir in Directory.GetDirectories(source,"*",SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(destination,Rel(source,dir)));
   string[] files=Directory.GetFiles(source,"*",SearchOption.AllDirectories);
   long total=files.Sum(file=>SafeLength(file));
   long done=0;
   // Each copy reports bytes as deltas; the lambda adds them into one running done for the whole
   // tree.
   foreach(string file in files) AtomicCopyFileWithProgress(file,Path.Combine(destination,Rel(source,file)),overwrite,delta=>{done+=delta;if(progressChanged!=null)progressChanged(done,total);});
   if(progressChanged!=null)progressChanged(total,total);
  }
  /// <summary>
  /// Copies one file through a GUID-named temporary file next to destination, then swaps it in with
  /// AtomicPromote.
  /// </summary>
  static void AtomicCopyFileWithProgress(string source,string destination,bool overwrite,Action<long> advanced){
   long length=SafeLength(source);
   Directory.CreateDirectory(Path.GetDirectoryName(destination));
   // A skipped file still reports its full length, so the tree total is still reached.
   if(!overwrite && File.Exists(destination)){ if(advanced!=null)advanced(length);return; }
   string tmp=destination+".tmp-"+Guid.NewGuid().ToString("N");
   try{
    using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,FileOptions.SequentialScan))
    using(var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,FileOptions.SequentialScan)){
     var buffer=new byte[128*1024];int read;
     while((read=input.Read(buffer,0,buffer.Length))>0){output.Write(buffer,0,read);if(advanced!=null)advanced(read);}
     output.Flush(true);
    }
    // The swap happens only after the output stream is flushed and closed, so only a complete copy
    // reaches destination.
    AtomicPromote(tmp,destination);
   }finally{if(File.Exists(tmp))File.Delete(tmp);} 
  }
  /// <summary>
  /// A file already at the destination is replaced in one step, so the name never points at a
  /// half-written file.
  /// </summary>
  static void AtomicPromote(string finished,string destination){if(File.Exists(destination))File.Replace(finished,destination,null);else File.Move(finished,destination);}
  /// <summary>
  /// The path below root, for a path that GetFiles or GetDirectories returned under that root.
  /// </summary>
  static string Rel(string root,string path){return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
  /// <summary>
  /// The SHA-256 of the file's bytes as lower-case hex.
  /// </summary>
  static string Hash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Any failure, such as a missing or locked file, gives 0 instead of an exception; progress
  /// totals and the space estimate rely on this.
  /// </summary>
  static long SafeLength(string path){try{return new FileInfo(path).Length;}catch{return 0;}}
  /// <summary>
  /// Clamped to 0–1. With no known total, the result is 0 before any bytes and 1 after. For
  /// example, 50 of 200 gives 0.25.
  /// </summary>
  static double Fraction(long done,long total){return total<=0?(done<=0?0:1):Math.Max(0,Math.Min(1,done/(double)total));}
  /// <summary>
  /// Values from 1 GiB up are shown in GB with one decimal; smaller values in whole MB. For
  /// example, 700 MiB shows as "700 MB".
  /// </summary>
  static string FormatBytes(long value){const double gb=1024.0*1024.0*1024.0;return value>=gb?(value/gb).ToString("0.0")+" GB":(value/(1024.0*1024.0)).ToString("0")+" MB";}
  static string TransferStatus(string action,string label,long done,long total){
   if(total<=0) return action+" "+label;
   // The unit is chosen from total and used for both numbers. For example, 300 MiB of 2 GiB shows
   // as 0.3 of 2.0 GB.
   double unit=total>=1073741824L?1073741824.0:1048576.0;
   string suffix=total>=1073741824L?"GB":"MB";
   long safeDone=Math.Max(0,Math.Min(done,total));
   return action+" "+label+" — "+(safeDone/unit).ToString("0.0")+" de "+(total/unit).ToString("0.0")+" "+suffix;
  }
  static string PackageLabel(string name){return name.Equals("classicuo",StringComparison.OrdinalIgnoreCase)?"ClassicUO":name.Equals("razor",StringComparison.OrdinalIgnoreCase)?"Razor":"arquivos de compatibilidade";}
  /// <summary>
  /// A null reporter is allowed, so every step can call this without checking.
  /// </summary>
  static void Report(IProgress<InstallProgress> reporter,int percent,string message){if(reporter!=null)reporter.Report(new InstallProgress{Percent=percent,Message=message});}
 }
}

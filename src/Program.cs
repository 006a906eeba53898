/*
 * Picks a command-line mode or starts the windowed connector. One mode lists printers as JSON, one
 * renders a scene file to PNG, one runs a self-test, and one prints a scene file to a named
 * printer. With no mode, a named mutex allows one window per session, the data folder sits under
 * local application data, and MainForm runs until closed. Failures go to standard error with exit
 * code 1 in command modes, and to a message box in window mode.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Melsavan.Connector {
    static class Program {
        [STAThread]
        static int Main(string[] args){
            // This flag is set only once no command mode has matched, so the catch block can tell
            // console runs from window runs.
            bool windowMode=false;
            try{
                if(args.Length>0&&args[0]=="--printers"){Console.WriteLine(Json.Write(ScenePrinter.Installed()));return 0;}
                if(args.Length==3&&args[0]=="--render"){ScenePrinter.Export(Json.Read(File.ReadAllText(args[1])),args[2]);return 0;}
                if(args.Length==2&&args[0]=="--self-test"){SelfTest.Run(args[1]);return 0;}
                if((args.Length==4||args.Length==6)&&args[0]=="--print-test"){
                    // The test always uses an 89 × 36 mm sheet. Offsets are parsed with the
                    // invariant culture so "1.5" reads the same in any locale; with four arguments
                    // both offsets are 0.
                    SharedPrinter selected=new SharedPrinter{Name=args[2],Width=89,Height=36,PaperName=args[3],OffsetX=args.Length==6?double.Parse(args[4],CultureInfo.InvariantCulture):0,OffsetY=args.Length==6?double.Parse(args[5],CultureInfo.InvariantCulture):0};
                    ScenePrinter.Print(Json.Read(File.ReadAllText(args[1])),selected,"prova-autorizzata");return 0;
                }
                // If created is false, another process already holds the mutex. This process's
                // mutex stays held while Application.Run is active.
                bool created;windowMode=true;using(var single=new Mutex(true,@"Local\QuataTec",out created)){
                    if(!created){MessageBox.Show("Il connettore è già aperto. Lo trovi anche vicino all’orologio Windows.","Melsavan");return 0;}
                    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
                    LocalStore data=new LocalStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Melsavan3000","ConnettoreEtichettatrice"));
                    var window=new MainForm(data,Array.IndexOf(args,"--minimized")>=0);
                    if(Array.IndexOf(args,"--compact")>=0)window.Size=new Size(900,650);
                    Application.Run(window);return 0;
                }
            }catch(Exception ex){if(!windowMode){Console.Error.WriteLine(ex.ToString());return 1;}MessageBox.Show(ex.Message,"Melsavan · Impossibile avviare",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        }
    }
}

/*
 * A background thread polls each stored shop connection about every five seconds. Each run sends a
 * heartbeat with printer status, settles unacknowledged journal entries, takes at most one job,
 * prints it and acknowledges it. Entries move from preparing to submitting to submitted, failed or
 * uncertain, so an interrupted run is reported rather than reprinted. Paused keeps heartbeats
 * going but stops taking jobs. Notice and Changed are raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Melsavan.Connector {
    public sealed class Worker : IDisposable {
        readonly LocalStore store;
        readonly Thread thread;
        readonly Action<Dictionary<string,object>,SharedPrinter,string> print;
        volatile bool stop;
        public volatile bool Paused,Busy;
        public event Action<string> Notice;
        public event Action Changed;
        /// <summary>
        /// The print action can be replaced, for example in tests; it defaults to
        /// ScenePrinter.Print. The thread does not run until Start is called.
        /// </summary>
        public Worker(LocalStore data,Action<Dictionary<string,object>,SharedPrinter,string> printAction=null){store=data;print=printAction??ScenePrinter.Print;thread=new Thread(Loop){IsBackground=true,Name="Melsavan stampa condivisa"};}
        /// <summary>
        /// Copying each delegate to a local first avoids a null call if a handler unsubscribes
        /// between the check and the call.
        /// </summary>
        void Log(string text){var notice=Notice;if(notice!=null)notice(text);var changed=Changed;if(changed!=null)changed();}
        public void Start(){thread.Start();}
        public void RunOnce(ShopConnection shop){Busy=true;try{RunOnceCore(shop);}finally{Busy=false;}}
        void RunOnceCore(ShopConnection shop){var token=shop.Token();var printers=store.Printers();
            // While paused, every printer is reported offline with a paused status, whatever its
            // real state.
            var health=printers.Select(p=>{var state=PrinterHealth.Read(p.Name);return new{key=p.Key,name=p.Name,width=p.Width,height=p.Height,online=state.Available&&!Paused,status=Paused?"paused":state.Status,message=Paused?"Ricezione sospesa nel connettore":state.Message};}).ToArray();
            ShopClient.Call(shop.Endpoint,token,"heartbeat",new{printers=health});
            // Leftover entries for this connection are re-reported. Preparing means nothing
            // reached the spooler, so it becomes failed. Submitting may already have printed, so
            // it becomes uncertain. Other statuses are acknowledged unchanged.
            foreach(var unfinished in store.History().Where(e=>e.Connection==shop.Id&&!e.Acked)){if(unfinished.Status=="preparing")store.Update(unfinished,"failed","Preparazione interrotta prima dell’invio alla stampante.",false);if(unfinished.Status=="submitting")store.Update(unfinished,"uncertain","Invio interrotto: controllare la stampante prima di ristampare.",false);Ack(shop,unfinished);}
            if(Paused||printers.Count==0)return;
            var response=ShopClient.Call(shop.Endpoint,token,"take",new{});object job;if(!response.TryGetValue("job",out job)||job==null)return;
            var remote=Json.Object(job);string id=Json.Text(remote,"id","");var existing=store.Existing(shop.Id,id);
            // A job id already in the journal is never printed twice. Its scene hash must match,
            // or the run throws. The new claim is stored so the acknowledgement carries it.
            if(existing!=null){if(existing.Hash!=Json.Hash(Json.Write(remote["scene"])))throw new InvalidDataException("Documento diverso per una stampa già ricevuta.");existing.Claim=Json.Text(remote,"claim","");store.Update(existing,existing.Status=="submitted"?"submitted":"uncertain","Lavoro già presente nel registro: nessuna seconda stampa.",false);Ack(shop,existing);return;}
            var entry=store.Begin(shop,remote);bool submitted=false;
            try{
                var scene=Json.Object(remote["scene"]);var pages=ScenePrinter.Pages(scene);string printerKey=Json.Text(remote,"printer","");var selectedPrinter=printers.FirstOrDefault(p=>p.Key==printerKey);if(selectedPrinter==null)throw new InvalidOperationException("Stampante non più condivisa su questo PC.");
                ScenePrinter.ValidateDestination(pages,selectedPrinter);
                // Submitting is recorded, and the flag set, before printing. A crash mid-print
                // becomes uncertain at the next run, and an exception from print yields uncertain
                // instead of failed.
                store.Update(entry,"submitting","Invio alla coda Windows in corso",false);submitted=true;print(scene,selectedPrinter,id);
                store.Update(entry,"submitted","Consegnata alla coda Windows. L’uscita fisica va verificata sulla stampante.",false);Log("Consegnata a Windows · "+entry.Title+" · "+selectedPrinter.Name);
            }catch(Exception ex){store.Update(entry,submitted?"uncertain":"failed",Safe(ex.Message),false);Log("Stampa da controllare · "+Safe(ex.Message));}
            Ack(shop,entry);
        }
        /// <summary>
        /// The entry is marked acknowledged locally only after the call returns. If the call
        /// throws, the entry stays unacknowledged and the next run resends it.
        /// </summary>
        void Ack(ShopConnection shop,JournalEntry entry){ShopClient.Call(shop.Endpoint,shop.Token(),"ack",new{jobId=entry.Id,claim=entry.Claim,status=entry.Status,message=entry.Message});store.Update(entry,entry.Status,entry.Message,true);}
        static string Safe(string message){return message.Length>250?message.Substring(0,250):message;}
        /// <summary>
        /// Errors are logged per connection, so one failing shop does not skip the rest. The 50 ×
        /// 100 ms wait checks stop each step, so Dispose is noticed within about 100 ms.
        /// </summary>
        void Loop(){while(!stop){foreach(var shop in store.Connections()){if(stop)break;try{RunOnce(shop);}catch(Exception ex){Log(shop.Name+" · "+Safe(ex.Message));}}for(int second=0;second<50&&!stop;second++)Thread.Sleep(100);}}
        /// <summary>
        /// The join waits at most 1.5 s; because the thread is a background thread, it cannot keep
        /// the process alive.
        /// </summary>
        public void Dispose(){stop=true;if(thread.IsAlive)thread.Join(1500);}
    }
}

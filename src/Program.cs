/*
 * Runs as a separate 32-bit process that loads one plugin DLL and serves a host through one named
 * shared-memory block and four named auto-reset events. Run maps the block, loads the plugin,
 * reads its function pointers, publishes its counts and first parameter values, marks the block
 * ready, then starts AudioLoop on a high-priority thread. The main thread handles one command per
 * request event, writes the result slot before setting the acknowledge event, and pumps window
 * messages for the editor it creates. The audio thread copies two channels in, calls process,
 * copies two out and signals completion. A background thread ends the process when the parent
 * exits.
 * When the plugin offers a replacing process, that one is the process called.
 */
using System;
using System.Runtime.InteropServices;   // DllImport, Marshal
using System.Threading;                  // Thread, ThreadStart, ThreadPriority
using System.IO;                         // Path, File, Directory

// Host for 32-bit VSTs under 64-bit Windows, one process per plugin, driven like
// a regular in-process VST: shared-memory parameter/process call + shared audio.

internal static class VstBridgeHost
{
    /// <summary>
    /// Largest block in frames; each per-channel audio area holds MAXBLK floats, 16384 bytes.
    /// </summary>
    const int MAXBLK = 4096;

    /// <summary>
    /// Byte offsets of 32-bit slots in the shared block, holding raw Int32 values or float bit
    /// patterns.
    /// </summary>
    const int OFF_STATE = 0, OFF_CMD = 4, OFF_SEQ = 8, OFF_ACK = 12;
    const int OFF_I0 = 16, OFF_I1 = 20, OFF_RES = 24, OFF_SLEN = 28, OFF_OPT = 32;
    const int OFF_PARAMS = 36;      // 8 params * 4 = 36
    const int OFF_NPARAM = 68, OFF_NIN = 72, OFF_NOUT = 76;
    const int OFF_FLAGS = 80, OFF_UID = 84, OFF_VER = 88;
    const int OFF_EDITREQ = 92;
    const int OFF_ASEQ = 96, OFF_AACK = 100;
    const int OFF_AFRAMES = 104, OFF_ARES = 108;
    /// <summary>
    /// The text area spans 1 MiB from 128, so input starts at 1048704, output at 1114240, and the
    /// mapping is 1179776 bytes: four channels of MAXBLK floats per audio area.
    /// </summary>
    const int OFF_TEXT = 128, TEXT_SIZE = 1 << 20;
    const int OFF_IN = OFF_TEXT + TEXT_SIZE;
    const int OFF_OUT = OFF_IN + MAXBLK * 4 * 4;
    const int SHM_SIZE = OFF_OUT + MAXBLK * 4 * 4;

    /// <summary>
    /// Command codes the host writes to OFF_CMD, one per request event.
    /// </summary>
    const int CMD_INIT=1, CMD_DISPATCH=2, CMD_SETPARAM=3, CMD_GETPARAM=4,
              CMD_EDIT_OPEN=5, CMD_EDIT_CLOSE=6, CMD_QUIT=8, CMD_SET_SR=9, CMD_SET_BS=10,
              CMD_MAINS=11;

    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern IntPtr CreateFileMappingW(IntPtr h,IntPtr sec,uint prot,uint hi,uint lo,string name);
    [DllImport("kernel32")] static extern IntPtr MapViewOfFile(IntPtr h,uint acc,uint hi,uint lo,UIntPtr n);
    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern IntPtr CreateEventW(IntPtr sec,bool manual,bool init,string name);
    [DllImport("kernel32")] static extern bool SetEvent(IntPtr h);
    [DllImport("kernel32")] static extern uint WaitForSingleObject(IntPtr h,uint ms);
    [DllImport("kernel32")] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32")] static extern bool SetPriorityClass(IntPtr h,uint c);
    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string n);
    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern IntPtr LoadLibraryW(string p);
    [DllImport("kernel32",CharSet=CharSet.Ansi)]    static extern IntPtr GetProcAddress(IntPtr m,string n);
    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern bool SetDllDirectoryW(string p);
    [DllImport("kernel32",CharSet=CharSet.Unicode)] static extern bool SetCurrentDirectoryW(string p);
    [DllImport("kernel32",EntryPoint="RtlMoveMemory")] static extern void CopyMemory(IntPtr d,IntPtr s,int n);

    [DllImport("user32",CharSet=CharSet.Unicode)] static extern ushort RegisterClassW(ref WNDCLASS wc);
    [DllImport("user32",CharSet=CharSet.Unicode)] static extern IntPtr CreateWindowExW(uint ex,string cls,string title,uint style,int x,int y,int w,int h,IntPtr parent,IntPtr menu,IntPtr inst,IntPtr p);
    [DllImport("user32")] static extern IntPtr DefWindowProcW(IntPtr h,uint m,IntPtr w,IntPtr l);
    [DllImport("user32")] static extern bool DestroyWindow(IntPtr h);
    [DllImport("user32")] static extern bool ShowWindow(IntPtr h,int c);
    [DllImport("user32")] static extern bool UpdateWindow(IntPtr h);
    [DllImport("user32",CharSet=CharSet.Unicode)] static extern IntPtr LoadImageW(IntPtr inst,string name,uint type,int cx,int cy,uint flags);
    [DllImport("user32")] static extern IntPtr SendMessageW(IntPtr h,uint msg,IntPtr w,IntPtr l);
    [DllImport("user32")] static extern bool PeekMessageW(out MSG m,IntPtr h,uint min,uint max,uint remove);
    [DllImport("user32")] static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32")] static extern IntPtr DispatchMessageW(ref MSG m);

    [StructLayout(LayoutKind.Sequential)] struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam,lParam; public uint time; public int ptX,ptY; }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct WNDCLASS { public uint style; public IntPtr lpfnWndProc; public int cbClsExtra,cbWndExtra; public IntPtr hInstance,hIcon,hCursor,hbrBackground; public string lpszMenuName,lpszClassName; }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr WndProcDel(IntPtr h,uint m,IntPtr w,IntPtr l);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr DispDel(IntPtr e,int op,int idx,IntPtr val,IntPtr ptr,float opt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate float GetParamDel(IntPtr e,int idx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr MainDel(IntPtr host);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ProcDel(IntPtr e,IntPtr inputs,IntPtr outputs,int frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SetParamDel(IntPtr e,int idx,float v);

    static IntPtr shm,evReq,evAck,evAudioReq,evAudioDone;
    static IntPtr effect,plugin;
    static DispDel disp; static ProcDel proc; static SetParamDel setP; static GetParamDel getP;
    static IntPtr editorWnd=IntPtr.Zero,icoBig=IntPtr.Zero,icoSmall=IntPtr.Zero;
    /// <summary>
    /// Volatile so both loops see the flag set by the parent watcher or by CMD_QUIT.
    /// </summary>
    static volatile bool quit=false;
    static int nIn=4,nOut=4;
    /// <summary>
    /// inBufs and outBufs hold eight channels of MAXBLK floats; inPtrs and outPtrs are the
    /// per-channel pointer arrays handed to process.
    /// </summary>
    static IntPtr inPtrs,outPtrs,inBufs,outBufs;

    static int R(int off){ return Marshal.ReadInt32(shm,off); }
    static void W(int off,int v){ Marshal.WriteInt32(shm,off,v); }
    /// <summary>
    /// Reinterprets the slot's bits as a float rather than converting the value; F2I does the
    /// reverse, so 1.0f travels as 1065353216.
    /// </summary>
    static float RF(int off){ return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(shm,off)),0); }
    static int F2I(float f){ return BitConverter.ToInt32(BitConverter.GetBytes(f),0); }

    /// <summary>
    /// An exception from Run is written to helper_err.txt beside the executable and gives exit code
    /// 1; the write is itself guarded.
    /// </summary>
    static int Main(string[] args)
    {
        try { return Run(args); }
        catch(Exception ex) {
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"helper_err.txt"),ex.ToString()); } catch {}
            return 1;
        }
    }

    /// <summary>
    /// Arguments: mapping name, event-name prefix, plugin path, parent process id. Returns 2 to 5
    /// for mapping, load, entry-point and effect-creation failures.
    /// </summary>
    static int Run(string[] args)
    {
        string name=args[0],pfx=args[1],pp=args[2]; int parentPid=int.Parse(args[3]);
        hInst=GetModuleHandleW(null);
        SetPriorityClass(GetCurrentProcess(),0x00000080);
        string pd=Path.GetDirectoryName(pp);
        // With the plugin's folder as current and DLL search directory, DLLs beside the plugin
        // resolve when it loads.
        SetCurrentDirectoryW(pd); SetDllDirectoryW(pd);

        // Handle -1 backs the mapping with the paging file; because it is named, host and helper
        // share the same memory whichever side creates it first.
        var hMap=CreateFileMappingW(new IntPtr(-1),IntPtr.Zero,(uint)0x04,0,(uint)SHM_SIZE,name);
        shm=MapViewOfFile(hMap,6,0,0,(UIntPtr)SHM_SIZE);
        if(shm==IntPtr.Zero) return 2;
        // Auto-reset and initially unsignaled, so each wait consumes one signal and one request
        // wakes one loop pass.
        evReq=CreateEventW(IntPtr.Zero,false,false,pfx+"_req");
        evAck=CreateEventW(IntPtr.Zero,false,false,pfx+"_ack");
        evAudioReq=CreateEventW(IntPtr.Zero,false,false,pfx+"_areq");
        evAudioDone=CreateEventW(IntPtr.Zero,false,false,pfx+"_adone");

        // die with parent
        var hBridge=OpenProcess(0x00100000,false,parentPid);
        // Waits on the parent without timeout, sets quit, then gives both loops (polling every 10
        // and 20 ms) 300 ms before ending the process. If OpenProcess returned zero the thread
        // does nothing.
        new Thread(delegate(){ if(hBridge!=IntPtr.Zero){ WaitForSingleObject(hBridge,0xFFFFFFFF); quit=true; Thread.Sleep(300); Environment.Exit(0);} }){IsBackground=true}.Start();

        plugin=LoadLibraryW(pp);
        if(plugin==IntPtr.Zero) return 3;
        IntPtr mainAddr=GetProcAddress(plugin,"VSTPluginMain");
        if(mainAddr==IntPtr.Zero) mainAddr=GetProcAddress(plugin,"main");
        if(mainAddr==IntPtr.Zero) return 4;
        MainDel mainF=(MainDel)Marshal.GetDelegateForFunctionPointer(mainAddr,typeof(MainDel));
        // The factory is called with the host callback; the effect pointer it returns is the
        // first argument of every later call.
        effect=mainF(Marshal.GetFunctionPointerForDelegate(hostCb));
        if(effect==IntPtr.Zero) return 5;

        // Function pointers sit at byte offsets 4, 8, 12 and 16 of the effect structure, and the
        // replacing process at 80 when flag 0x10 is set.
        IntPtr dispP=Marshal.ReadIntPtr(effect,4);
        IntPtr procP=Marshal.ReadIntPtr(effect,8);
        if((Marshal.ReadInt32(effect,36)&0x10)!=0) procP=Marshal.ReadIntPtr(effect,80);
        IntPtr setP_=Marshal.ReadIntPtr(effect,12);
        IntPtr getP_=Marshal.ReadIntPtr(effect,16);
        disp=(DispDel)Marshal.GetDelegateForFunctionPointer(dispP,typeof(DispDel));
        proc=(ProcDel)Marshal.GetDelegateForFunctionPointer(procP,typeof(ProcDel));
        setP=(SetParamDel)Marshal.GetDelegateForFunctionPointer(setP_,typeof(SetParamDel));
        getP=(GetParamDel)Marshal.GetDelegateForFunctionPointer(getP_,typeof(GetParamDel));

        // Counts come from effect offsets 24, 28 and 32. Channel counts below 1 become 2 and above
        // 4 become 4, e.g. 6 outputs gives nOut=4, matching the four channels the audio loop fills.
        int nParam=Marshal.ReadInt32(effect,24);
        nIn=Marshal.ReadInt32(effect,28); if(nIn<1)nIn=2; if(nIn>4)nIn=4;
        nOut=Marshal.ReadInt32(effect,32); if(nOut<1)nOut=2; if(nOut>4)nOut=4;

        // Opcode 0, then opcode 10 with 44100 in opt and opcode 11 with value 512; CMD_SET_SR and
        // CMD_SET_BS later forward to these same opcodes with the host's values.
        disp(effect,0,0,IntPtr.Zero,IntPtr.Zero,0);
        disp(effect,10,0,IntPtr.Zero,IntPtr.Zero,44100f);
        disp(effect,11,0,(IntPtr)512,IntPtr.Zero,0);

        // audio buffers
        inBufs=Marshal.AllocHGlobal(131072);
        outBufs=Marshal.AllocHGlobal(131072);
        Marshal.Copy(new byte[131072],0,inBufs,131072);
        // Eight pointers, all filled, so a plugin with up to eight channels finds a buffer for each
        // (inputs 4 to 7 stay zero): channel ch points ch*16384 bytes into its buffer.
        inPtrs=Marshal.AllocHGlobal(IntPtr.Size*8);
        outPtrs=Marshal.AllocHGlobal(IntPtr.Size*8);
        for(int ch=0;ch<8;ch++)
        {
            Marshal.WriteIntPtr(inPtrs, ch*IntPtr.Size, new IntPtr(inBufs.ToInt64()+ch*MAXBLK*4));
            Marshal.WriteIntPtr(outPtrs,ch*IntPtr.Size, new IntPtr(outBufs.ToInt64()+ch*MAXBLK*4));
        }

        // Everything is written before the state slot becomes 1, so a host that sees READY reads
        // complete data. Unique id, version and flags come from effect offsets 72, 76 and 36.
        W(OFF_NPARAM,nParam); W(OFF_NIN,nIn); W(OFF_NOUT,nOut);
        W(OFF_UID,Marshal.ReadInt32(effect,72));
        W(OFF_VER,Marshal.ReadInt32(effect,76));
        W(OFF_FLAGS,Marshal.ReadInt32(effect,36));
        // Only eight parameter slots exist; later parameters are read with CMD_GETPARAM.
        for(int i=0;i<nParam && i<8;i++)
            Marshal.WriteInt32(shm,OFF_PARAMS+i*4,F2I(getP(effect,i)));
        W(OFF_STATE,1); // READY

        // Started after all buffers and counts are set, since AudioLoop reads them without locks.
        var audioThread=new Thread(AudioLoop);
        audioThread.Priority=ThreadPriority.Highest; audioThread.IsBackground=true;
        audioThread.Start();

        // main command loop + GUI message pump
        while(!quit)
        {
            // Zero means the request event was signaled; the 10 ms timeout keeps the message pump
            // running while idle.
            if(WaitForSingleObject(evReq,10)==0)
            {
                int cmd=R(OFF_CMD);
                int extIdx=R(OFF_I0);
                int opArg=R(OFF_I1);
                float optF=RF(OFF_OPT);
                int res=0;
                switch(cmd)
                {
                    case CMD_INIT:
                        res=1;
                        break;
                    case CMD_DISPATCH:
                        // A nonzero OFF_SLEN passes the shared text area as the pointer argument,
                        // so the plugin reads or writes strings in shared memory; OFF_RES carries
                        // the value argument on the way in.
                        IntPtr ptr= R(OFF_SLEN)!=0? new IntPtr(shm.ToInt64()+OFF_TEXT): IntPtr.Zero;
                        res=(int)disp(effect,extIdx,opArg,(IntPtr)R(OFF_RES),ptr,optF);
                        break;
                    case CMD_SETPARAM:
                        setP(effect,extIdx,optF);
                        res=1;
                        break;
                    case CMD_GETPARAM:
                        res=F2I(getP(effect,extIdx));
                        break;
                    case CMD_EDIT_OPEN:
                        res=OpenEditor();
                        break;
                    case CMD_EDIT_CLOSE:
                        CloseEditor();
                        res=0;
                        break;
                    // SET_SR sends opcode 10 with the rate in opt, SET_BS opcode 11 with OFF_I0 as
                    // value, MAINS opcode 12 with OFF_I0 as value.
                    case CMD_SET_SR:
                        disp(effect,10,0,IntPtr.Zero,IntPtr.Zero,optF);
                        res=1;
                        break;
                    case CMD_SET_BS:
                        disp(effect,11,0,(IntPtr)extIdx,IntPtr.Zero,0);
                        res=1;
                        break;
                    case CMD_MAINS:
                        disp(effect,12,0,(IntPtr)extIdx,IntPtr.Zero,0);
                        res=1;
                        break;
                    // Acknowledges with 1 and skips the common write below; quit ends this loop
                    // and the audio thread's next poll.
                    case CMD_QUIT:
                        W(OFF_RES,1);
                        SetEvent(evAck);
                        quit=true;
                        continue;
                }
                // The result is written before the event because the host reads OFF_RES once
                // woken. Unknown codes are acknowledged with 0.
                W(OFF_RES,res);
                SetEvent(evAck);
            }

            // GUI message pump
            if(R(OFF_EDITREQ)==1)
            {
                // A host sets OFF_EDITREQ to 1 to ask for the editor without a command round trip;
                // clearing it first means a request set meanwhile is seen next pass.
                W(OFF_EDITREQ,0);
                if(editorWnd==IntPtr.Zero) { OpenEditor(); }
                else ShowWindow(editorWnd,5);
            }
            MSG m;
            // Drains every queued message for this thread, including the editor window's, which
            // only this thread can pump.
            while(PeekMessageW(out m,IntPtr.Zero,0,0,1)) { TranslateMessage(ref m); DispatchMessageW(ref m); }
        }

        // The editor is closed here, on the thread that created it.
        try { CloseEditor(); } catch {}
        // shutdown; a watchdog guarantees we don't hang if the plugin's teardown
        // calls back into / blocks on the host.
        var wd=new Thread(delegate(){ try{ audioThread.Join(); Shutdown(); }catch{} Environment.Exit(0); }); wd.IsBackground=true; wd.Start();
        // Gives Shutdown 500 ms; if the plugin's teardown blocks, the process exits anyway.
        wd.Join(500); Environment.Exit(0); return 0;
    }

    static void AudioLoop()
    {
        while(!quit)
        {
            // Serves one block per audio request, polling every 20 ms so quit is noticed.
            if(WaitForSingleObject(evAudioReq,20)==0)
            {
                int nf=R(OFF_AFRAMES);
                // Zero, negative or above-4096 counts fall back to 256, e.g. nf=5000 processes 256
                // frames.
                if(nf<=0||nf>MAXBLK) nf=256;
                // Only input channels 0 and 1 come from shared memory; channels 2 and 3, when
                // present, are zero-filled.
                for(int ch=0;ch<nIn;ch++)
                {
                    if(ch<2) CopyMemory(new IntPtr(inBufs.ToInt64()+ch*MAXBLK*4), new IntPtr(shm.ToInt64()+OFF_IN+ch*MAXBLK*4), nf*4);
                    else
                    {
                        for(int i=0;i<nf;i++) Marshal.WriteInt32(new IntPtr(inBufs.ToInt64()+ch*MAXBLK*4+i*4),0);
                    }
                }
                // Cleared first so a channel the plugin leaves unwritten is silent rather than
                // holding the previous block.
                for(int ch=0;ch<nOut;ch++)
                    for(int i=0;i<nf;i++) Marshal.WriteInt32(new IntPtr(outBufs.ToInt64()+ch*MAXBLK*4+i*4),0);

                proc(effect,inPtrs,outPtrs,nf);

                // Two output channels return to the host whatever nOut is.
                for(int ch=0;ch<2;ch++)
                    CopyMemory(new IntPtr(shm.ToInt64()+OFF_OUT+ch*MAXBLK*4), new IntPtr(outBufs.ToInt64()+ch*MAXBLK*4), nf*4);

                // Echoing the sequence number lets the host match this reply to its request; nf
                // reports the count actually processed, both written before the done event.
                W(OFF_AACK,R(OFF_ASEQ));
                W(OFF_ARES,nf);
                SetEvent(evAudioDone);
            }
        }
    }

    // ---------------- editor window ----------------
    static int OpenEditor()
    {
        // Returns 1 when a window exists or was created, 0 when creation failed; an existing
        // window is only shown.
        if(editorWnd!=IntPtr.Zero) { ShowWindow(editorWnd,5); return 1; }
        if(icoBig==IntPtr.Zero)
        {
            // Icons load once from icon.ico beside the executable; a missing small icon falls back
            // to the big one.
            string icoPath=Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"icon.ico");
            icoSmall=LoadImageW(IntPtr.Zero,icoPath,1,16,16,0x10);
            icoBig  =LoadImageW(IntPtr.Zero,icoPath,1,32,32,0x10);
            if(icoSmall==IntPtr.Zero) icoSmall=icoBig;
        }
        if(wndDel==null) wndDel=new WndProcDel(WndProc);
        var wc=new WNDCLASS();
        wc.lpfnWndProc=Marshal.GetFunctionPointerForDelegate(wndDel);
        wc.hInstance=hInst; wc.hIcon=icoBig; wc.lpszClassName="KxBridgeHostWnd";
        // On later opens registration returns zero because the class already exists;
        // CreateWindowExW still finds it by name.
        RegisterClassW(ref wc);
        editorWnd=CreateWindowExW(0,"KxBridgeHostWnd","GX-KX",
            0x00CA0000, // caption|sysmenu|minimize
            120,80,816,639, IntPtr.Zero,IntPtr.Zero,hInst,IntPtr.Zero);
        if(editorWnd==IntPtr.Zero) return 0;
        // 0x0080 is WM_SETICON; wParam 1 sets the big icon.
        SendMessageW(editorWnd,0x0080,(IntPtr)1,icoBig);
        // The window handle goes in the pointer argument so the plugin builds its editor inside
        // this window.
        disp(effect,14,0,IntPtr.Zero,editorWnd,0); // open editor
        ShowWindow(editorWnd,5);
        UpdateWindow(editorWnd);
        return 1;
    }
    static void CloseEditor()
    {
        // The plugin is told first with opcode 15, guarded so a throwing plugin still has its
        // window destroyed; clearing the handle lets OpenEditor create a fresh window.
        if(editorWnd==IntPtr.Zero) return;
        try { disp(effect,15,0,IntPtr.Zero,IntPtr.Zero,0); } catch {}
        DestroyWindow(editorWnd); editorWnd=IntPtr.Zero;
    }
    static WndProcDel wndDel; // keep delegate alive
    static DispDel hostCb=HostCallback; // keep delegate alive
    /// <summary>
    /// The plugin's callback into the host: opcode 1 answers the host's VST version, 2400; every
    /// other request answers zero.
    /// </summary>
    static IntPtr HostCallback(IntPtr e,int op,int idx,IntPtr val,IntPtr ptr,float opt){ return op==1?(IntPtr)2400:IntPtr.Zero; }
    static IntPtr WndProc(IntPtr h,uint m,IntPtr w,IntPtr l)
    {
        // Closing through CloseEditor tells the plugin before the window goes; returning zero
        // skips default processing.
        if(m==0x0010) { CloseEditor(); return IntPtr.Zero; } // WM_CLOSE -> destroy
        return DefWindowProcW(h,m,w,l);
    }

    /// <summary>
    /// Module handle of this executable, set in Run and used to register and create the editor
    /// window.
    /// </summary>
    static IntPtr hInst;

    // shutdown; a watchdog guarantees we don't hang if the plugin's teardown
    // calls back into or blocks on the host.
    static void Shutdown()
    {
        // Each step is guarded separately so one failure does not skip the rest: editor close,
        // opcode 12 with value 0, then opcode 1.
        try { CloseEditor(); } catch {}
        try { disp(effect,12,0,IntPtr.Zero,IntPtr.Zero,0); } catch {}
        try { disp(effect,1,0,IntPtr.Zero,IntPtr.Zero,0); } catch {}
    }
}

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

public static class GreWorker
{
  static volatile bool stopping;
  static IntPtr incoming = new IntPtr(-1);
  static IntPtr returning = new IntPtr(-1);
  static byte[] listen;
  static byte[] target;
  static long bytes;
  static long packets;
  readonly static ConcurrentDictionary<string,DateTime> peers=new ConcurrentDictionary<string,DateTime>();
  static readonly object outputLock=new object();

  [DllImport("WinDivert.dll", CharSet=CharSet.Ansi, SetLastError=true, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr WinDivertOpen(string filter,int layer,short priority,ulong flags);
  [DllImport("WinDivert.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] static extern bool WinDivertRecv(IntPtr handle,[Out] byte[] packet,uint length,out uint received,[Out] byte[] address);
  [DllImport("WinDivert.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] static extern bool WinDivertSend(IntPtr handle,byte[] packet,uint length,out uint sent,byte[] address);
  [DllImport("WinDivert.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] static extern bool WinDivertClose(IntPtr handle);

  static void Output(string text)
  {
    lock(outputLock){Console.WriteLine(text);Console.Out.Flush();}
  }

  static string IP(byte[] p,int offset){return p[offset]+"."+p[offset+1]+"."+p[offset+2]+"."+p[offset+3];}
  static void Require(bool ok,string message){if(!ok) throw new Exception(message);}

  public static bool Rewrite(byte[] packet,int length,byte[] address,bool reply,bool decrement)
  {
    if(length<20||(packet[0]>>4)!=4||packet[9]!=47)return false;
    int ip=(packet[0]&15)*4,total=(packet[2]<<8)|packet[3];
    if(ip<20||ip>length||total<ip||total>length)return false;
    if(decrement){if(packet[8]<=1)return false;packet[8]--;}
    Buffer.BlockCopy(address,0,packet,reply?12:16,4);
    packet[10]=packet[11]=0;uint sum=0;for(int i=0;i<ip;i+=2)sum+=(uint)(packet[i]<<8|packet[i+1]);
    while(sum>>16!=0)sum=(sum&0xffff)+(sum>>16);ushort check=(ushort)~sum;packet[10]=(byte)(check>>8);packet[11]=(byte)check;
    return true;
  }

  static void Pump(bool reply)
  {
    IntPtr handle=reply?returning:incoming;byte[]packet=new byte[65535],address=new byte[80];
    try
    {
      while(!stopping)
      {
        uint received;
        if(!WinDivertRecv(handle,packet,(uint)packet.Length,out received,address))
        {
          if(stopping) break;throw new Win32Exception(Marshal.GetLastWin32Error(),"GRE capture failed");
        }
        string peer=IP(packet,reply?16:12);DateTime first;
        if(reply&&(!peers.TryGetValue(peer,out first)||(DateTime.UtcNow-first).TotalMinutes>5))
        {
          uint sent0;if(!WinDivertSend(handle,packet,received,out sent0,address)&&!stopping)throw new Win32Exception(Marshal.GetLastWin32Error(),"GRE pass-through failed");continue;
        }
        if(!reply)
        {
          if(peers.Count>=4096&&!peers.ContainsKey(peer))continue;
          peers[peer]=DateTime.UtcNow;
        }
        if(!Rewrite(packet,(int)received,reply?listen:target,reply,!reply))continue;
        byte[] outbound=new byte[80];outbound[10]=0x22;
        uint sent;
        if(!WinDivertSend(incoming,packet,received,out sent,outbound))throw new Win32Exception(Marshal.GetLastWin32Error(),"GRE injection failed");
        Interlocked.Add(ref bytes,sent);Interlocked.Increment(ref packets);
      }
    }
    catch(Exception error) { if(!stopping){Console.Error.WriteLine(error.Message);Environment.Exit(1);} }
  }

  static void SelfTest()
  {
    byte[] packet=new byte[28];packet[0]=0x45;packet[2]=0;packet[3]=28;packet[8]=64;packet[9]=47;
    Buffer.BlockCopy(IPAddress.Parse("198.51.100.20").GetAddressBytes(),0,packet,12,4);
    Buffer.BlockCopy(IPAddress.Parse("192.0.2.10").GetAddressBytes(),0,packet,16,4);
    // Bytes after IP are a fake GRE header; NAT must rewrite outer IP only.
    packet[20]=0x20;packet[21]=0;packet[22]=0x08;packet[23]=0;packet[24]=1;packet[25]=2;packet[26]=3;packet[27]=4;
    Require(Rewrite(packet,packet.Length,IPAddress.Parse("192.168.1.100").GetAddressBytes(),false,true),"rewrite failed");
    Require(IP(packet,12)=="198.51.100.20"&&IP(packet,16)=="192.168.1.100"&&packet[8]==63,"DNAT or TTL failed");
    uint sum=0;for(int i=0;i<20;i+=2)sum+=(uint)(packet[i]<<8|packet[i+1]);while(sum>>16!=0)sum=(sum&0xffff)+(sum>>16);Require(sum==0xffff,"checksum failed");
    Require(packet[20]==0x20&&packet[24]==1&&packet[27]==4,"GRE payload modified");
    Require(Rewrite(packet,packet.Length,IPAddress.Parse("192.0.2.10").GetAddressBytes(),true,false),"reverse rewrite failed");
    Require(IP(packet,12)=="192.0.2.10"&&packet[8]==63,"reverse NAT failed");
    packet[8]=1;Require(!Rewrite(packet,packet.Length,new byte[4],false,true),"TTL loop guard failed");packet[8]=64;
    packet[0]=0x4f;Require(!Rewrite(packet,packet.Length,new byte[4],false,true),"malformed header accepted");
    packet[0]=0x45;packet[3]=40;Require(!Rewrite(packet,packet.Length,new byte[4],false,true),"truncated packet accepted");
    Output("GRE packet tests passed: DNAT, reverse NAT, checksum, payload, TTL, malformed packets.");
  }

  public static int Main(string[] args)
  {
    try
    {
      if(args.Length==1&&args[0]=="--self-test"){SelfTest();return 0;}
      Require(args.Length==2,"Usage: GreWorker.exe LISTEN_IP TARGET_IP");
      listen=IPAddress.Parse(args[0]).GetAddressBytes();target=IPAddress.Parse(args[1]).GetAddressBytes();
      Require(listen.Length==4&&target.Length==4,"IPv4 is required.");
      bool ownsListen=false,forwarding=false;
      foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
      {
        foreach(UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
          if(address.Address.ToString()==args[0])ownsListen=true;
        try{if(adapter.GetIPProperties().GetIPv4Properties().IsForwardingEnabled)forwarding=true;}catch{}
      }
      Require(ownsListen,"GRE listen IP must belong to this computer.");
      Require(forwarding,"Enable IP forwarding on the LAN and WAN interfaces with Enable-GreRouting.ps1.");
      incoming=WinDivertOpen("inbound and !loopback and !impostor and ip.Protocol == 47 and ip.DstAddr == "+args[0],0,0,0);
      if(incoming==new IntPtr(-1))throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot open GRE driver; install GRE support and run as administrator/service.");
      returning=WinDivertOpen("!impostor and ip.Protocol == 47 and ip.SrcAddr == "+new IPAddress(target).ToString(),1,0,0);
      if(returning==new IntPtr(-1))throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot open GRE return path.");
      Thread inbound=new Thread(()=>Pump(false)),outbound=new Thread(()=>Pump(true));inbound.IsBackground=outbound.IsBackground=true;inbound.Start();outbound.Start();
      Output("{\"ready\":true}");
      using(Timer report=new Timer(state=>
      {
        DateTime old;foreach(var item in peers) if((DateTime.UtcNow-item.Value).TotalMinutes>5)peers.TryRemove(item.Key,out old);
        Output("{\"bytes\":"+Interlocked.Read(ref bytes)+",\"packets\":"+Interlocked.Read(ref packets)+",\"connections\":"+peers.Count+"}");
      },null,1000,2000))
        Console.ReadLine();
      return 0;
    }
    catch(Exception error) { Console.Error.WriteLine(error.Message);return 1; }
    finally{stopping=true;if(incoming!=new IntPtr(-1))WinDivertClose(incoming);if(returning!=new IntPtr(-1))WinDivertClose(returning);}
  }
}

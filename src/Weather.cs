using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.Runtime.InteropServices;
namespace RenvoNex.MyCocoaTree
{
 /// <summary>
 /// What the weather layer draws: rain density, cloud cover and fog, each 0 to 1, and whether
 /// lightning strikes. Presets holds one profile per weather, in the order of WeatherSimulation.Names.
 /// </summary>
 public sealed class WeatherProfile{public double Rain,Clouds,Fog;public bool Lightning;
  internal static readonly WeatherProfile[] Presets={new WeatherProfile(),new WeatherProfile{Clouds=.45},new WeatherProfile{Rain=.3,Clouds=.35},new WeatherProfile{Rain=1,Clouds=.6},new WeatherProfile{Fog=.35},new WeatherProfile{Fog=.8},new WeatherProfile{Rain=.6,Clouds=1,Lightning=true}};}
 /// <summary>
 /// Weathers 0 to 6 stay as chosen; 7 (Variable) switches to another of them at random, on average
 /// once per period. Configure with the values already in force keeps the current weather.
 /// </summary>
 public sealed class WeatherSimulation{
  public static readonly string[] Names={"Sunny","Cloudy","Rain","Downpour","Mist","Fog","Storm","Variable"};
  readonly Random random;int mode=-1,period;double wait;
  public WeatherSimulation(int seed){random=new Random(seed);}
  public int Current{get;private set;}
  public string Status{get;private set;}
  public WeatherProfile Profile{get{return WeatherProfile.Presets[Current];}}
  public void Configure(int mode,int periodSeconds){if(mode==this.mode&&periodSeconds==period)return;this.mode=mode;period=periodSeconds;Current=mode==7?random.Next(7):mode;wait=Wait();Status="SIMULATED · "+Names[mode];}
  public void Advance(double seconds,bool paused){if(paused||mode!=7)return;for(wait-=seconds;wait<=0;wait+=Wait()){Current=(Current+1+random.Next(6))%7;Status="SIMULATED · Variable · "+Names[Current];}}
  /// <summary>
  /// Exponentially distributed, so changes come at random with the period as their mean gap.
  /// </summary>
  double Wait(){return -period*Math.Log(1-random.NextDouble());}
 }
 /// <summary>
 /// The click-through desktop layer of clouds, fog, rain and lightning over the work area. Frames
 /// reuse one pixel buffer, and each bitmap is disposed once presented.
 /// </summary>
 public sealed class WeatherLayer:Overlay{
  IntPtr host;Rectangle area;bool hidden=true;byte[] buffer=new byte[0];
  public void Configure(IntPtr desktop,Rectangle workArea,bool reducedMotion){hidden=desktop==IntPtr.Zero||reducedMotion;if(hidden){Hide();return;}if(desktop==host&&workArea==area)return;host=IntPtr.Zero;if(!DesktopHost.Attach(this,desktop))return;host=desktop;area=workArea;DesktopHost.Move(this,host,workArea);}
  public void Draw(WeatherProfile profile,double time,bool rain,int rainOpacity){if(hidden||host==IntPtr.Zero)return;if(buffer.Length!=area.Width*area.Height*4)buffer=new byte[area.Width*area.Height*4];using(Bitmap frame=Render(area.Size,profile,time,rain,rainOpacity,buffer))Present(frame);if(!Visible)Show();}
  public static Bitmap Snapshot(int width,int height,int mode,double time,int rainOpacity){return Render(new Size(width,height),WeatherProfile.Presets[mode],time,true,rainOpacity,new byte[width*height*4]);}
  static Bitmap Render(Size size,WeatherProfile profile,double time,bool rain,int rainOpacity,byte[] bgra){Bitmap frame=new Bitmap(size.Width,size.Height,PixelFormat.Format32bppArgb);BuildAtmosphere(size,profile,time,bgra);BitmapData data=frame.LockBits(new Rectangle(Point.Empty,size),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{for(int y=0;y<size.Height;y++)Marshal.Copy(bgra,y*size.Width*4,IntPtr.Add(data.Scan0,y*data.Stride),size.Width*4);}finally{frame.UnlockBits(data);}using(Graphics g=Graphics.FromImage(frame))RenderRain(g,size,profile,time,rain,rainOpacity);return frame;}
  /// <summary>
  /// One drop per 3000 square pixels at full rain, so a downpour has over three times the drops of
  /// ordinary rain.
  /// </summary>
  public static int DropCount(Size size,WeatherProfile profile){return (int)(size.Width*size.Height/3000.0*profile.Rain);}
  /// <summary>
  /// A strike every 20 s, 4.25 s into the cycle: it peaks 75 ms later and fades out over 0.525 s.
  /// </summary>
  public static double LightningStrength(WeatherProfile profile,double time){if(!profile.Lightning)return 0;double u=time%20-4.25;if(u<0||u>=.6)return 0;return u<.075?u/.075:1-(u-.075)/.525;}
  /// <summary>
  /// Fills bgraBuffer (B, G, R, A per pixel, rows of size.Width) with drifting clouds, densest at
  /// the top, and banded fog over them. Fog alpha stays under 190 so the desktop shows through.
  /// </summary>
  public static void BuildAtmosphere(Size size,WeatherProfile profile,double time,byte[] bgraBuffer){
   int cloudShade=profile.Lightning?70:205,i=0;
   for(int y=0;y<size.Height;y++){double cover=profile.Clouds*Math.Max(0,Math.Min(1,1.6-2.0*y/size.Height));
    for(int x=0;x<size.Width;x++,i+=4){double clouds=cover>0?cover*(.45+.55*Noise(x/180.0+time*.06,y/90.0)):0,fog=profile.Fog>0?profile.Fog*(.4+.6*Noise(x/260.0-time*.05,y/40.0))*(.55+.45*Noise(x/140.0+time*.09,y/140.0+7)):0;
     double alpha=fog+clouds*(1-fog);if(alpha<=0){bgraBuffer[i]=bgraBuffer[i+1]=bgraBuffer[i+2]=bgraBuffer[i+3]=0;continue;}
     double shade=(fog*220+clouds*(1-fog)*cloudShade)/alpha;bgraBuffer[i]=(byte)Math.Min(255,shade+12);bgraBuffer[i+1]=bgraBuffer[i+2]=(byte)shade;bgraBuffer[i+3]=(byte)(alpha*220);}}
  }
  /// <summary>
  /// Draws the drops when rain is on, and the branching bolt of a strike in progress.
  /// </summary>
  public static void RenderRain(Graphics graphics,Size size,WeatherProfile profile,double time,bool rain,int opacity){
   graphics.SmoothingMode=SmoothingMode.AntiAlias;int drops=rain?DropCount(size,profile):0;float length=(float)(12+16*profile.Rain),speed=(float)(650+500*profile.Rain);
   if(drops>0)using(Pen pen=new Pen(Color.FromArgb((int)(255*opacity/100.0),214,228,242),profile.Rain>.8?1.6f:1.2f))for(int i=0;i<drops;i++){float x=(float)(Lattice(i,1)*size.Width),y=(float)((Lattice(i,2)*(size.Height+length)+time*speed*(.8+.4*Lattice(i,3)))%(size.Height+length))-length;graphics.DrawLine(pen,x,y,x-length*.2f,y+length);}
   double strength=LightningStrength(profile,time);if(strength<=0)return;
   Random shape=new Random((int)(time/20));PointF[] bolt=new PointF[9];bolt[0]=new PointF((float)(size.Width*(.3+.4*shape.NextDouble())),0);for(int i=1;i<bolt.Length;i++)bolt[i]=new PointF(bolt[i-1].X+(float)((shape.NextDouble()-.5)*size.Width*.08),size.Height*.07f*i);
   using(Pen glow=new Pen(Color.FromArgb((int)(90*strength),190,205,255),Math.Max(4,size.Width/160f)))using(Pen core=new Pen(Color.FromArgb((int)(255*strength),240,244,255),Math.Max(2,size.Width/400f))){graphics.DrawLines(glow,bolt);graphics.DrawLines(core,bolt);
    for(int b=2;b<bolt.Length-2;b+=3){PointF[] branch={bolt[b],new PointF(bolt[b].X+(float)((shape.NextDouble()-.5)*size.Width*.12),bolt[b].Y+size.Height*.08f),new PointF(bolt[b].X+(float)((shape.NextDouble()-.5)*size.Width*.16),bolt[b].Y+size.Height*.15f)};graphics.DrawLines(glow,branch);graphics.DrawLines(core,branch);}}
  }
  static double Noise(double x,double y){int xi=(int)Math.Floor(x),yi=(int)Math.Floor(y);double fx=x-xi,fy=y-yi;fx=fx*fx*(3-2*fx);fy=fy*fy*(3-2*fy);double a=Lattice(xi,yi),b=Lattice(xi+1,yi),c=Lattice(xi,yi+1),d=Lattice(xi+1,yi+1);return a+(b-a)*fx+(c-a)*fy+(a-b-c+d)*fx*fy;}
  /// <summary>
  /// A repeatable value from 0 to 1 for each pair of integers.
  /// </summary>
  static double Lattice(int x,int y){unchecked{uint h=(uint)(x*374761393+y*668265263);h=(h^(h>>13))*1274126177u;return (h^(h>>16))/4294967295.0;}}
 }
}

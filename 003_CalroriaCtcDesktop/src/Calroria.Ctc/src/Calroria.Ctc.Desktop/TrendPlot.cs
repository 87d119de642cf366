using Calroria.Ctc.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace Calroria.Ctc.Desktop;
public sealed class TrendPlot : FrameworkElement {
 private TrendViewModel model; private Rect plot; private DateTimeOffset start,end; private double low,high; private HistoryPoint selected;
 private static readonly Brush Ink=Brush("#20394C"),Muted=Brush("#6D8192"),Teal=Brush("#087E8B"),Amber=Brush("#B87912"),Red=Brush("#BB4242"),Grid=Brush("#E4EBF0");
 private DrawingGroup drawing; private Size drawingSize;
 public TrendPlot(){Height=185;ClipToBounds=true;Focusable=true;DataContextChanged+=(_,_)=>BindModel();Loaded+=(_,_)=>BindModel();Unloaded+=(_,_)=>{if(model!=null)model.PropertyChanged-=OnChanged;model=null;};MouseLeave+=(_,_)=>{selected=null;if(model!=null)model.Hover="Hover over a point for its timestamp and value.";InvalidateVisual();};}
 private void BindModel(){if(model!=null)model.PropertyChanged-=OnChanged;model=DataContext as TrendViewModel;if(model!=null)model.PropertyChanged+=OnChanged;selected=null;drawing=null;InvalidateVisual();}
 private void OnChanged(object sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName!=nameof(TrendViewModel.Hover)){selected=null;drawing=null;InvalidateVisual();}}
 private static SolidColorBrush Brush(string value){var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));b.Freeze();return b;}
 private void Text(DrawingContext dc,string text,double x,double y,Brush brush,double size=10,bool right=false){var f=new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawText(f,new Point(right?x-f.Width:x,y));}
 private double X(DateTimeOffset time)=>plot.Left+((time-start).TotalSeconds/Math.Max(1,(end-start).TotalSeconds))*plot.Width;private double Y(double value)=>plot.Bottom-((value-low)/(high-low))*plot.Height;
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);if(drawing==null||drawingSize!=RenderSize){drawing=new DrawingGroup();drawingSize=RenderSize;using(var context=drawing.Open())RenderPlot(context);drawing.Freeze();}dc.DrawDrawing(drawing);if(selected?.Value is double selectedValue&&high>low&&plot.Width>0){dc.PushClip(new RectangleGeometry(plot));var hx=X(selected.Time);dc.DrawLine(new Pen(Muted,1){DashStyle=DashStyles.Dot},new Point(hx,plot.Top),new Point(hx,plot.Bottom));dc.DrawEllipse(Brushes.White,new Pen(Teal,2),new Point(hx,Y(selectedValue)),4,4);dc.Pop();}if(IsKeyboardFocused)dc.DrawRoundedRectangle(null,new Pen(Teal,1),new Rect(1,1,Math.Max(1,ActualWidth-2),Math.Max(1,ActualHeight-2)),6,6);}
 private void RenderPlot(DrawingContext dc){if(model==null||ActualWidth<100)return;plot=new Rect(54,19,Math.Max(1,ActualWidth-66),Math.Max(1,ActualHeight-45));dc.DrawRoundedRectangle(Brush("#F7FAFC"),null,new Rect(0,0,ActualWidth,ActualHeight),6,6);var v=model.Points.Where(p=>p.Value.HasValue).ToArray();if(v.Length==0){Text(dc,model.IsTemperature?"Waiting for a temperature reading":"No measured values in this time range",18,62,Ink,13);Text(dc,"Invalid, disabled and overrange samples are not plotted as zero.",18,86,Muted,11);return;}end=model.WindowEnd;
  start=new DateTimeOffset(Math.Max(model.WindowStart.UtcTicks,Math.Min(v[0].Time.AddSeconds(-1).UtcTicks,end.AddSeconds(-10).UtcTicks)),TimeSpan.Zero);
  var min=v.Min(p=>p.Value!.Value); var max=v.Max(p=>p.Value!.Value);
  if(model.IncludeLimits&&model.IsTemperature){min=Math.Min(min,v.Where(p=>p.High.HasValue).Select(p=>p.High!.Value).DefaultIfEmpty(min).Min());max=Math.Max(max,v.Where(p=>p.Critical.HasValue).Select(p=>p.Critical!.Value).DefaultIfEmpty(max).Max());}
  var span=Math.Max(max-min,model.IsTemperature?1:model.Unit=="V"?.06:.5); low=(min+max-span)/2-span*.12;high=(min+max+span)/2+span*.12;if(!model.IsTemperature&&min>=0)low=Math.Max(0,low);
  Text(dc,model.Unit+" · auto scale",10,2,Muted);
  for(var i=0;i<=3;i++){var value=low+(high-low)*i/3;var y=Y(value);dc.DrawLine(new Pen(Grid,1),new Point(plot.Left,y),new Point(plot.Right,y));Text(dc,value.ToString(model.IsTemperature?"F1":"F3"),plot.Left-7,y-7,Muted,10,true);}
  for(var i=0;i<=3;i++){var t=start+((end-start)*(i/3.0));var x=X(t);Text(dc,t.ToLocalTime().ToString("HH:mm:ss"),i==3?x:Math.Max(plot.Left,x-22),plot.Bottom+7,Muted,10,i==3);}
  dc.PushClip(new RectangleGeometry(plot));HistoryPoint previous=null;foreach(var p in model.Points){if(p.Value is not double value){previous=null;continue;}var xy=new Point(X(p.Time),Y(value));var brush=p.Quality=="Critical"?Red:p.Quality=="High"?Amber:Teal;if(previous?.Value is double previousValue)if(previous.Segment==p.Segment)dc.DrawLine(new Pen(Teal,1.8),new Point(X(previous.Time),Y(previousValue)),xy);
   if(model.IsTemperature&&previous!=null&&previous.Segment==p.Segment){Limit(previous.High,p.High,Amber);Limit(previous.Critical,p.Critical,Red);}if(v.Length<=150||p==v[^1]||brush!=Teal)dc.DrawEllipse(brush,new Pen(Brushes.White,.7),xy,2.5,2.5);previous=p;
   void Limit(double? a,double? b,Brush brush){if(a==null||b==null)return;var pen=new Pen(brush,1){DashStyle=DashStyles.Dash};dc.DrawLine(pen,new Point(X(previous!.Time),Y(a.Value)),new Point(X(p.Time),Y(a.Value)));dc.DrawLine(pen,new Point(X(p.Time),Y(a.Value)),new Point(X(p.Time),Y(b.Value)));}}
  dc.Pop();}
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(model==null||model.Points.Count==0||!plot.Contains(e.GetPosition(this)))return;selected=model.Points.MinBy(p=>Math.Abs(X(p.Time)-e.GetPosition(this).X));ShowSelected();}
 private void ShowSelected(){if(selected==null||model==null)return;model.Hover=$"{selected.Time.ToLocalTime():HH:mm:ss.fff} · {(selected.Value is double v?v.ToString(model.IsTemperature?"F2":"F3")+" "+model.Unit:selected.Quality)} · {selected.Quality}";InvalidateVisual();}
 protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(model==null||model.Points.Count==0||e.Key is not(Key.Left or Key.Right or Key.Home or Key.End))return;var index=selected==null?model.Points.Count-1:model.Points.ToList().IndexOf(selected);index=e.Key switch{Key.Home=>0,Key.End=>model.Points.Count-1,Key.Left=>Math.Max(0,index-1),_=>Math.Min(model.Points.Count-1,index+1)};selected=model.Points[index];ShowSelected();e.Handled=true;}}

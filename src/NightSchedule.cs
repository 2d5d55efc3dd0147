/*
 * Holds a nightly off window in minutes after midnight and tests whether a time falls inside it,
 * including windows that wrap past midnight.
 */
using System;
using System.Windows.Forms;

public class LightingSettings 
{ 
 public bool ScheduleEnabled = true; 
 public int OffMinute = 0; 
 public int OnMinute = 390; 
 public int TimerMinutes = 30;
}

public static class NightSchedule
{
 public static bool IsOff(DateTime now,int off,int on)
 { 
  if(off<0||off>1439||on<0||on>1439||off==on) 
   throw new ArgumentException("Начало и конец ночного периода должны отличаться.");
  double m=now.TimeOfDay.TotalMinutes; 
  // With off=1380 and on=390 the window wraps, so 23:30 (1410) and 05:00 (300) both count as off.
  return off<on?(m>=off && m<on):(m>=off||m<on); 
 }
 public static DateTime Next(DateTime now,int minute)
 { 
  DateTime r=now.Date.AddMinutes(minute); 
  // A time already reached today moves to tomorrow, so the result is strictly after now.
  return r<=now?r.AddDays(1):r; 
 }
}

/*
 * Lets a refresh run at once on request, otherwise every 0.2 seconds.
 */
namespace KerbinHighways
{
 internal sealed class RefreshGate
 {
  bool requested=true;
  float next;
  internal void Request(){requested=true;}
  internal bool Due(float now)
  {
   if(!requested&&now<next)return false;
   requested=false;next=now+0.2f;
   return true;
  }
 }
}

// Stand-in for the UsualScrap mod's injector effect: the component that sits on a player while
// the Productivity autoinjector works. The plug-in only looks for it; the effect itself is not here.
using UnityEngine;

namespace UsualScrap.Behaviors.Effects
{
    public class ProductivityAutoinjectorEffect : MonoBehaviour { }
}

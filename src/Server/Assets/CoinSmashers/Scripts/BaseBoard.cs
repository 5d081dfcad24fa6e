/*
 * A MonoBehaviour component with no fields or methods of its own.
 */
using UnityEngine;

namespace Assets.CoinSmashers.Scripts
{
    public class BaseBoard : MonoBehaviour
    {
    
    }
}

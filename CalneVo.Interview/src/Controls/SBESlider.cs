/*
 * A Slider subclass that adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace CalneVo.Interview.Controls
{
    public class SBESlider : Slider
    {
        public SBESlider()
        {
        }
    }

}

/*
 * A light: level, temperature, hue and saturation as fractions and kelvin, the RGB values a host
 * may send, and the set methods that a device class overrides to write them. RGBtoHSV turns R, G
 * and B (0..255) into H and S (0..1).
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECLightDevice ***********************************************************/
	/// <summary>
	/// base: light
	/// </summary>
	public class SOLNOTECLightDevice : SOLNOTECBaseDevice
	{
		public double I { get; set; }
		public long T { get; set; }
		public double H { get; set; }
		public double S { get; set; }
		public long R { get; set; }
		public long G { get; set; }
		public long B { get; set; }
		public SOLNOTECRange cct { get; set; } = new SOLNOTECRange { min = 2700, max = 6500 };
		public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.hsv;
		public long TTunitMs { get; set; }
		public bool hasIntRamp { get; set; }
		public bool hasCCTRamp { get; set; }
		public bool isDimmable { get; set; }
		public bool isCCT { get; set; }
		public bool isColor { get; set; }

		public virtual void setOn() { }
		public virtual void setOff() { }
		public virtual void setI() { }
		public virtual void setT() { }
		public virtual void setTV() { }
		public virtual void setH() { }
		public virtual void setS() { }
		public virtual void setHSV() { }
		public virtual void setRGB() { }

		/// <summary>
		/// RGBtoHSV
		/// </summary>
		public static void RGBtoHSV(SOLNOTECLightDevice light)
		{
			double r = Math.Min(255, Math.Max(0, light.R)) / 255.0;
			double g = Math.Min(255, Math.Max(0, light.G)) / 255.0;
			double b = Math.Min(255, Math.Max(0, light.B)) / 255.0;
			double max = Math.Max(r, Math.Max(g, b));
			double delta = max - Math.Min(r, Math.Min(g, b));
			double h = 0;
			if (delta > 0)
				h = max == r ? (g - b) / delta : max == g ? 2 + (b - r) / delta : 4 + (r - g) / delta;
			light.H = (h / 6 + 1) % 1;
			light.S = max > 0 ? delta / max : 0;
		}
	}
}

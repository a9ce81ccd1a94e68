// AEModernWindow lives in the AEModernTheme assembly. The XAML that maps clr-namespace:PelraRel
// without an assembly looks for it in this assembly, so it is forwarded to the one class there.
[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(PelraRel.AEModernWindow))]

namespace ZalvaRa.Packaging.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class PackagingStrings {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal PackagingStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZalvaRa.Packaging.Resources.PackagingStrings", typeof(PackagingStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Devices_AlreadyInProject {
            get {
                return ResourceManager.GetString("Devices_AlreadyInProject", resourceCulture);
            }
        }
        
        public static string Devices_DuplicateName {
            get {
                return ResourceManager.GetString("Devices_DuplicateName", resourceCulture);
            }
        }
        
        public static string Devices_Empty {
            get {
                return ResourceManager.GetString("Devices_Empty", resourceCulture);
            }
        }
        
        public static string Devices_InvalidAddress {
            get {
                return ResourceManager.GetString("Devices_InvalidAddress", resourceCulture);
            }
        }
        
        public static string Devices_InvalidArchitecture {
            get {
                return ResourceManager.GetString("Devices_InvalidArchitecture", resourceCulture);
            }
        }
        
        public static string Devices_InvalidHeader {
            get {
                return ResourceManager.GetString("Devices_InvalidHeader", resourceCulture);
            }
        }
        
        public static string Devices_MalformedQuotedField {
            get {
                return ResourceManager.GetString("Devices_MalformedQuotedField", resourceCulture);
            }
        }
        
        public static string Devices_NameConflict {
            get {
                return ResourceManager.GetString("Devices_NameConflict", resourceCulture);
            }
        }
        
        public static string Devices_NameEmpty {
            get {
                return ResourceManager.GetString("Devices_NameEmpty", resourceCulture);
            }
        }
        
        public static string Devices_NameInvalidCharacter {
            get {
                return ResourceManager.GetString("Devices_NameInvalidCharacter", resourceCulture);
            }
        }
        
        public static string Devices_NameTooLong {
            get {
                return ResourceManager.GetString("Devices_NameTooLong", resourceCulture);
            }
        }
        
        public static string Devices_NameUnusable {
            get {
                return ResourceManager.GetString("Devices_NameUnusable", resourceCulture);
            }
        }
        
        public static string Devices_TooLarge {
            get {
                return ResourceManager.GetString("Devices_TooLarge", resourceCulture);
            }
        }
        
        public static string Devices_TooMany {
            get {
                return ResourceManager.GetString("Devices_TooMany", resourceCulture);
            }
        }
        
        public static string Devices_TooManyColumns {
            get {
                return ResourceManager.GetString("Devices_TooManyColumns", resourceCulture);
            }
        }
        
        public static string Devices_UnterminatedQuote {
            get {
                return ResourceManager.GetString("Devices_UnterminatedQuote", resourceCulture);
            }
        }
        
        public static string Export_DeviceNotReady {
            get {
                return ResourceManager.GetString("Export_DeviceNotReady", resourceCulture);
            }
        }
        
        public static string Export_DeviceNotReadyOnTunnel {
            get {
                return ResourceManager.GetString("Export_DeviceNotReadyOnTunnel", resourceCulture);
            }
        }
        
        public static string Export_DeviceNoTunnel {
            get {
                return ResourceManager.GetString("Export_DeviceNoTunnel", resourceCulture);
            }
        }
        
        public static string Export_ExpiryInPast {
            get {
                return ResourceManager.GetString("Export_ExpiryInPast", resourceCulture);
            }
        }
        
        public static string Export_FolderExists {
            get {
                return ResourceManager.GetString("Export_FolderExists", resourceCulture);
            }
        }
        
        public static string Export_InstallerMissing {
            get {
                return ResourceManager.GetString("Export_InstallerMissing", resourceCulture);
            }
        }
        
        public static string Export_InstallerSignatureInvalid {
            get {
                return ResourceManager.GetString("Export_InstallerSignatureInvalid", resourceCulture);
            }
        }
        
        public static string Export_InstallerUnsigned {
            get {
                return ResourceManager.GetString("Export_InstallerUnsigned", resourceCulture);
            }
        }
        
        public static string Export_InstallerWrongPublisher {
            get {
                return ResourceManager.GetString("Export_InstallerWrongPublisher", resourceCulture);
            }
        }
        
        public static string Export_NoDevice {
            get {
                return ResourceManager.GetString("Export_NoDevice", resourceCulture);
            }
        }
        
        public static string Export_OutputFolderMissing {
            get {
                return ResourceManager.GetString("Export_OutputFolderMissing", resourceCulture);
            }
        }
        
        public static string Export_PackageInvalid {
            get {
                return ResourceManager.GetString("Export_PackageInvalid", resourceCulture);
            }
        }
        
        public static string Export_RouterScriptNotConfirmed {
            get {
                return ResourceManager.GetString("Export_RouterScriptNotConfirmed", resourceCulture);
            }
        }
        
        public static string Export_TemplateInvalid {
            get {
                return ResourceManager.GetString("Export_TemplateInvalid", resourceCulture);
            }
        }
        
        public static string Export_TunnelInvalid {
            get {
                return ResourceManager.GetString("Export_TunnelInvalid", resourceCulture);
            }
        }
        
        public static string Export_UnsignedInstallerPrefix {
            get {
                return ResourceManager.GetString("Export_UnsignedInstallerPrefix", resourceCulture);
            }
        }
        
        public static string Export_WriteFailed {
            get {
                return ResourceManager.GetString("Export_WriteFailed", resourceCulture);
            }
        }
        
        public static string Issue_LineFormat {
            get {
                return ResourceManager.GetString("Issue_LineFormat", resourceCulture);
            }
        }
        
        public static string Pool_DuplicateDevice {
            get {
                return ResourceManager.GetString("Pool_DuplicateDevice", resourceCulture);
            }
        }
        
        public static string Pool_Exhausted {
            get {
                return ResourceManager.GetString("Pool_Exhausted", resourceCulture);
            }
        }
        
        public static string Pool_ExistingAddressDuplicate {
            get {
                return ResourceManager.GetString("Pool_ExistingAddressDuplicate", resourceCulture);
            }
        }
        
        public static string Pool_ExistingAddressExcluded {
            get {
                return ResourceManager.GetString("Pool_ExistingAddressExcluded", resourceCulture);
            }
        }
        
        public static string Pool_ExistingAddressOutsideNetwork {
            get {
                return ResourceManager.GetString("Pool_ExistingAddressOutsideNetwork", resourceCulture);
            }
        }
        
        public static string Pool_ExistingAddressReserved {
            get {
                return ResourceManager.GetString("Pool_ExistingAddressReserved", resourceCulture);
            }
        }
        
        public static string Pool_HostBitsSet {
            get {
                return ResourceManager.GetString("Pool_HostBitsSet", resourceCulture);
            }
        }
        
        public static string Pool_InvalidCidr {
            get {
                return ResourceManager.GetString("Pool_InvalidCidr", resourceCulture);
            }
        }
        
        public static string Pool_InvalidExclusion {
            get {
                return ResourceManager.GetString("Pool_InvalidExclusion", resourceCulture);
            }
        }
        
        public static string Pool_InvalidRangeEnd {
            get {
                return ResourceManager.GetString("Pool_InvalidRangeEnd", resourceCulture);
            }
        }
        
        public static string Pool_InvalidRangeStart {
            get {
                return ResourceManager.GetString("Pool_InvalidRangeStart", resourceCulture);
            }
        }
        
        public static string Pool_InvalidRouterAddress {
            get {
                return ResourceManager.GetString("Pool_InvalidRouterAddress", resourceCulture);
            }
        }
        
        public static string Pool_NetworkTooLarge {
            get {
                return ResourceManager.GetString("Pool_NetworkTooLarge", resourceCulture);
            }
        }
        
        public static string Pool_NetworkTooSmall {
            get {
                return ResourceManager.GetString("Pool_NetworkTooSmall", resourceCulture);
            }
        }
        
        public static string Pool_RangeOutsideNetwork {
            get {
                return ResourceManager.GetString("Pool_RangeOutsideNetwork", resourceCulture);
            }
        }
        
        public static string Pool_RangeStartAfterEnd {
            get {
                return ResourceManager.GetString("Pool_RangeStartAfterEnd", resourceCulture);
            }
        }
        
        public static string Pool_RouterOutsideNetwork {
            get {
                return ResourceManager.GetString("Pool_RouterOutsideNetwork", resourceCulture);
            }
        }
        
        public static string Pool_RouterReserved {
            get {
                return ResourceManager.GetString("Pool_RouterReserved", resourceCulture);
            }
        }
        
        public static string Project_Invalid {
            get {
                return ResourceManager.GetString("Project_Invalid", resourceCulture);
            }
        }
        
        public static string Project_NotAProject {
            get {
                return ResourceManager.GetString("Project_NotAProject", resourceCulture);
            }
        }
        
        public static string Project_PolicyInvalid {
            get {
                return ResourceManager.GetString("Project_PolicyInvalid", resourceCulture);
            }
        }
        
        public static string Project_TooLarge {
            get {
                return ResourceManager.GetString("Project_TooLarge", resourceCulture);
            }
        }
        
        public static string Project_Unreadable {
            get {
                return ResourceManager.GetString("Project_Unreadable", resourceCulture);
            }
        }
        
        public static string Project_VersionUnsupported {
            get {
                return ResourceManager.GetString("Project_VersionUnsupported", resourceCulture);
            }
        }
        
        public static string Publish_NoInstallKey {
            get {
                return ResourceManager.GetString("Publish_NoInstallKey", resourceCulture);
            }
        }
        
        public static string Publish_TooManyOnline {
            get {
                return ResourceManager.GetString("Publish_TooManyOnline", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderConfidential {
            get {
                return ResourceManager.GetString("RouterOs_HeaderConfidential", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderGenerated {
            get {
                return ResourceManager.GetString("RouterOs_HeaderGenerated", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderPeers {
            get {
                return ResourceManager.GetString("RouterOs_HeaderPeers", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderProject {
            get {
                return ResourceManager.GetString("RouterOs_HeaderProject", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderRemoved {
            get {
                return ResourceManager.GetString("RouterOs_HeaderRemoved", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderSerial {
            get {
                return ResourceManager.GetString("RouterOs_HeaderSerial", resourceCulture);
            }
        }
        
        public static string RouterOs_HeaderTunnel {
            get {
                return ResourceManager.GetString("RouterOs_HeaderTunnel", resourceCulture);
            }
        }
        
        public static string Script_DuplicatePeerAddress {
            get {
                return ResourceManager.GetString("Script_DuplicatePeerAddress", resourceCulture);
            }
        }
        
        public static string Script_DuplicatePeerToken {
            get {
                return ResourceManager.GetString("Script_DuplicatePeerToken", resourceCulture);
            }
        }
        
        public static string Script_InvalidFallbackPort {
            get {
                return ResourceManager.GetString("Script_InvalidFallbackPort", resourceCulture);
            }
        }
        
        public static string Script_InvalidInterfaceList {
            get {
                return ResourceManager.GetString("Script_InvalidInterfaceList", resourceCulture);
            }
        }
        
        public static string Script_InvalidInterfaceName {
            get {
                return ResourceManager.GetString("Script_InvalidInterfaceName", resourceCulture);
            }
        }
        
        public static string Script_InvalidListenPort {
            get {
                return ResourceManager.GetString("Script_InvalidListenPort", resourceCulture);
            }
        }
        
        public static string Script_InvalidMtu {
            get {
                return ResourceManager.GetString("Script_InvalidMtu", resourceCulture);
            }
        }
        
        public static string Script_InvalidNetwork {
            get {
                return ResourceManager.GetString("Script_InvalidNetwork", resourceCulture);
            }
        }
        
        public static string Script_InvalidPresharedKey {
            get {
                return ResourceManager.GetString("Script_InvalidPresharedKey", resourceCulture);
            }
        }
        
        public static string Script_InvalidPrivateKey {
            get {
                return ResourceManager.GetString("Script_InvalidPrivateKey", resourceCulture);
            }
        }
        
        public static string Script_InvalidPublicKey {
            get {
                return ResourceManager.GetString("Script_InvalidPublicKey", resourceCulture);
            }
        }
        
        public static string Script_InvalidRouterAddress {
            get {
                return ResourceManager.GetString("Script_InvalidRouterAddress", resourceCulture);
            }
        }
        
        public static string Script_InvalidSerial {
            get {
                return ResourceManager.GetString("Script_InvalidSerial", resourceCulture);
            }
        }
        
        public static string Script_KeyReuse {
            get {
                return ResourceManager.GetString("Script_KeyReuse", resourceCulture);
            }
        }
        
        public static string Script_KeyReuseWithRouter {
            get {
                return ResourceManager.GetString("Script_KeyReuseWithRouter", resourceCulture);
            }
        }
        
        public static string Script_NoPeers {
            get {
                return ResourceManager.GetString("Script_NoPeers", resourceCulture);
            }
        }
        
        public static string Script_PeerAddressOutsideNetwork {
            get {
                return ResourceManager.GetString("Script_PeerAddressOutsideNetwork", resourceCulture);
            }
        }
        
        public static string Script_PeerAddressReserved {
            get {
                return ResourceManager.GetString("Script_PeerAddressReserved", resourceCulture);
            }
        }
        
        public static string Script_PeerNameUnusable {
            get {
                return ResourceManager.GetString("Script_PeerNameUnusable", resourceCulture);
            }
        }
        
        public static string Script_TooManyPeers {
            get {
                return ResourceManager.GetString("Script_TooManyPeers", resourceCulture);
            }
        }
        
        public static string Tunnels_DeviceOnTunnel {
            get {
                return ResourceManager.GetString("Tunnels_DeviceOnTunnel", resourceCulture);
            }
        }
        
        public static string Tunnels_DnsWarning {
            get {
                return ResourceManager.GetString("Tunnels_DnsWarning", resourceCulture);
            }
        }
        
        public static string Tunnels_DuplicateName {
            get {
                return ResourceManager.GetString("Tunnels_DuplicateName", resourceCulture);
            }
        }
        
        public static string Tunnels_NoneEnabled {
            get {
                return ResourceManager.GetString("Tunnels_NoneEnabled", resourceCulture);
            }
        }
        
        public static string Tunnels_PoolOverlap {
            get {
                return ResourceManager.GetString("Tunnels_PoolOverlap", resourceCulture);
            }
        }
        
        public static string Tunnels_RoutesOverlap {
            get {
                return ResourceManager.GetString("Tunnels_RoutesOverlap", resourceCulture);
            }
        }
        
        public static string Tunnels_SameInterface {
            get {
                return ResourceManager.GetString("Tunnels_SameInterface", resourceCulture);
            }
        }
        
        public static string Tunnels_SamePort {
            get {
                return ResourceManager.GetString("Tunnels_SamePort", resourceCulture);
            }
        }
        
        public static string Tunnels_SameRouterKey {
            get {
                return ResourceManager.GetString("Tunnels_SameRouterKey", resourceCulture);
            }
        }
        
        public static string Tunnels_SeveralConnect {
            get {
                return ResourceManager.GetString("Tunnels_SeveralConnect", resourceCulture);
            }
        }
        
        public static string Tunnels_TooMany {
            get {
                return ResourceManager.GetString("Tunnels_TooMany", resourceCulture);
            }
        }
    }
}

namespace ReaderUtils.FlowRemotePreferences {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RemotePreferenceItem", Namespace="http://schemas.datacontract.org/2004/07/Flow.FlowCode.Preferences")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[]))]
    public partial class RemotePreferenceItem : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string KeyGroupNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string KeyNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object KeyValueField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string KeyGroupName {
            get {
                return this.KeyGroupNameField;
            }
            set {
                if ((object.ReferenceEquals(this.KeyGroupNameField, value) != true)) {
                    this.KeyGroupNameField = value;
                    this.RaisePropertyChanged("KeyGroupName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string KeyName {
            get {
                return this.KeyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.KeyNameField, value) != true)) {
                    this.KeyNameField = value;
                    this.RaisePropertyChanged("KeyName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object KeyValue {
            get {
                return this.KeyValueField;
            }
            set {
                if ((object.ReferenceEquals(this.KeyValueField, value) != true)) {
                    this.KeyValueField = value;
                    this.RaisePropertyChanged("KeyValue");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

namespace ReaderUtils.FlowRemotePreferences {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="FlowRemotePreferences.IRemotePreferences")]
    public interface IRemotePreferences {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRemotePreferences/GetPreferenceKeys", ReplyAction="http://tempuri.org/IRemotePreferences/GetPreferenceKeysResponse")]
        ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys();
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemotePreferencesClient : System.ServiceModel.ClientBase<ReaderUtils.FlowRemotePreferences.IRemotePreferences>, ReaderUtils.FlowRemotePreferences.IRemotePreferences {
        
        public RemotePreferencesClient() {
        }
        
#if NETFRAMEWORK
        public RemotePreferencesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
#endif
        public RemotePreferencesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys() {
            return base.Channel.GetPreferenceKeys();
        }
    }
}

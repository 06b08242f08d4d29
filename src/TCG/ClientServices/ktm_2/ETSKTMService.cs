/*
 * Implements a SOAP client for a remote key-management web service on top of
 * SoapHttpClientProtocol, offering six operations each as a blocking call plus a Begin/End
 * asynchronous pair. Every call packs its arguments into an object array in declared parameter
 * order, passes it with the operation name to Invoke or BeginInvoke, then casts the returned array
 * back. Element 0 is always the operation's return value and element 1, where an out parameter
 * exists, that value. MpListItem and CertificateHash are the XML shapes that Query's reply is read
 * into. Each End method needs the IAsyncResult returned by its matching Begin call.
 */
namespace Wave.TCG.ClientServices.ktm_2 {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    
    
    /// <summary>
    /// The binding attribute gives every operation below the same XML namespace, while the endpoint
    /// URL, timeout and credentials live in state inherited from the base class and are read on
    /// each call.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ETSKTMServiceSoap", Namespace="http://ktm2.ets.galnotix.com")]
    public class ETSKTMService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public ETSKTMService() {
            // This is only the default endpoint; assigning Url after construction redirects every
            // later call, since Invoke reads the current value each time.
            this.Url = "https://ktm-2.example/ktm/ETSKTMService.asmx";
        }
        
        /// <summary>
        /// Wrapped document/literal style sends one request element named after the operation
        /// holding mpXml as a child, and the reply yields a one-item result array.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Upload", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Upload(string mpXml) {
            object[] results = this.Invoke("Upload", new object[] {
                        mpXml});
            // The cast unboxes the deserialized response value, so a reply whose first element is
            // not a long fails here rather than returning a default.
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// Sends the same request without blocking; callback fires when the reply arrives and
        /// asyncState is carried back through the returned IAsyncResult.
        /// </summary>
        public System.IAsyncResult BeginUpload(string mpXml, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Upload", new object[] {
                        mpXml}, callback, asyncState);
        }
        
        /// <summary>
        /// Blocks until the call started by BeginUpload finishes, and any SOAP fault or transport
        /// error from that call is thrown here instead.
        /// </summary>
        public long EndUpload(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((long)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Download", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Download(string mpID, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signerCertificate, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] certifyInfo, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signature, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] parentPubKey, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] xorEncryptionKey, out string mpXml) {
            object[] results = this.Invoke("Download", new object[] {
                        mpID,
                        signerCertificate,
                        certifyInfo,
                        signature,
                        parentPubKey,
                        xorEncryptionKey});
            // Out values follow the return value in the result array, so the returned XML is
            // element 1 while the long result stays at element 0.
            mpXml = ((string)(results[1]));
            return ((long)(results[0]));
        }
        
        /// <summary>
        /// The asynchronous form has no out parameter; the downloaded XML is only reachable through
        /// EndDownload.
        /// </summary>
        public System.IAsyncResult BeginDownload(string mpID, byte[] signerCertificate, byte[] certifyInfo, byte[] signature, byte[] parentPubKey, byte[] xorEncryptionKey, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Download", new object[] {
                        mpID,
                        signerCertificate,
                        certifyInfo,
                        signature,
                        parentPubKey,
                        xorEncryptionKey}, callback, asyncState);
        }
        
        public long EndDownload(System.IAsyncResult asyncResult, out string mpXml) {
            object[] results = this.EndInvoke(asyncResult);
            // Same layout as the blocking Download: element 1 is the XML, element 0 the long
            // result.
            mpXml = ((string)(results[1]));
            return ((long)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Query", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Query(long recCount, out MpListItem[] mpList) {
            object[] results = this.Invoke("Query", new object[] {
                        recCount});
            mpList = ((MpListItem[])(results[1]));
            return ((long)(results[0]));
        }
        
        public System.IAsyncResult BeginQuery(long recCount, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Query", new object[] {
                        recCount}, callback, asyncState);
        }
        
        public long EndQuery(System.IAsyncResult asyncResult, out MpListItem[] mpList) {
            object[] results = this.EndInvoke(asyncResult);
            // Index 1 holds the deserialized MpListItem array, index 0 the long result, as in
            // Query.
            mpList = ((MpListItem[])(results[1]));
            return ((long)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/Delete", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long Delete(string[] mpUuidList) {
            object[] results = this.Invoke("Delete", new object[] {
                        mpUuidList});
            return ((long)(results[0]));
        }
        
        public System.IAsyncResult BeginDelete(string[] mpUuidList, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Delete", new object[] {
                        mpUuidList}, callback, asyncState);
        }
        
        public long EndDelete(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((long)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/ServerInformation", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ServerInformation() {
            // The operation takes no arguments, so an empty array is passed instead of a parameter
            // list.
            object[] results = this.Invoke("ServerInformation", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginServerInformation(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ServerInformation", new object[0], callback, asyncState);
        }
        
        public string EndServerInformation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://ktm2.ets.galnotix.com/GetServerCertificate", RequestNamespace="http://ktm2.ets.galnotix.com", ResponseNamespace="http://ktm2.ets.galnotix.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetServerCertificate() {
            object[] results = this.Invoke("GetServerCertificate", new object[0]);
            return ((byte[])(results[0]));
        }
        
        public System.IAsyncResult BeginGetServerCertificate(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetServerCertificate", new object[0], callback, asyncState);
        }
        
        public byte[] EndGetServerCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((byte[])(results[0]));
        }
    }
    
    /// <summary>
    /// Each public field maps to an element of the same name in the service namespace, and the
    /// serializer fills them when a Query reply is read.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ktm2.ets.galnotix.com")]
    public class MpListItem {
        
        public string pkgID;
        
        public string description;
        
        /// <summary>
        /// Read from and written as an xs:dateTime element.
        /// </summary>
        public System.DateTime uploadTime;
        
        public long dataSize;
        
        public string keyUUID;
        
        public string userName;
        
        public string parentUUID;
        
        /// <summary>
        /// With IsNullable false, a null entry inside the array is skipped rather than written as a
        /// nil element, and the list appears as a certHashList element with one child per hash.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public CertificateHash[] certHashList;
    }
    
    /// <summary>
    /// Wraps a single hash so that each certHashList child carries its bytes as base64 text in
    /// hashValue.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ktm2.ets.galnotix.com")]
    public class CertificateHash {
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] hashValue;
    }
}

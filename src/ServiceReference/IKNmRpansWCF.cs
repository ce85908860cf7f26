using System;
using System.ServiceModel;

namespace KNmRpansBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmRpansWCF", SessionMode = SessionMode.Required)]
    public interface IKNmRpansWCF
    {
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmRpansWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmRpansWCF/AS_GetRecordsResponse")]        
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmRpansWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmRpansWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmRpansWCF/AS_GetParamsResponse")]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmRpansWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AS_Execute", ReplyAction = "http://kactus/IKNmRpansWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmRpansWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/Generic", ReplyAction = "http://kactus/IKNmRpansWCF/GenericResponse")]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmRpansWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmRpansWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmRpansWCF/BuscarPathProgramaArregloResponse")]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object[] pDataOUT);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmRpansWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmRpansWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRpansWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmRpansWCF/EjecutarSQLResponse")]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}

/*
 * Maps a register-or-edit flag to one of two paired L.i keys for each text a create or edit form
 * shows: button, busy, failure and done messages and their titles. The failure text is built by
 * L.i.f with the HTTP status code as its argument.
 */
using System.Net;

namespace ZensaTor
{
    public static class CrudText
    {
        public static string button(bool isRegister) => L.i[isRegister ? "Common_Register" : "Common_Edit"];
        public static string busy(bool isRegister) => L.i[isRegister ? "Crud_RegisterBusy" : "Crud_EditBusy"];
        public static string busyTitle(bool isRegister) => L.i[isRegister ? "Crud_RegisterBusyTitle" : "Crud_EditBusyTitle"];
        public static string failed(bool isRegister, HttpStatusCode statusCode) => L.i.f(isRegister ? "Crud_RegisterFailedFormat" : "Crud_EditFailedFormat", statusCode);
        public static string failedTitle(bool isRegister) => L.i[isRegister ? "Crud_RegisterFailedTitle" : "Crud_EditFailedTitle"];
        public static string done(bool isRegister) => L.i[isRegister ? "Crud_RegisterDone" : "Crud_EditDone"];
        public static string doneTitle(bool isRegister) => L.i[isRegister ? "Crud_RegisterDoneTitle" : "Crud_EditDoneTitle"];
    }
}

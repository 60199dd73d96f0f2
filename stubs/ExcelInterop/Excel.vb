' Stand-in for Microsoft's Excel interop assembly (Microsoft.Office.Interop.Excel), which no
' registry serves. It declares only what TorteLin's MainProcedure calls, with Excel's own
' GUIDs and DispIds, as COM interop types that TorteLin embeds: on Windows the program
' drives a real Excel, and nothing of this assembly is needed at run time.
Imports System.Runtime.InteropServices

<Assembly: ImportedFromTypeLib("Excel")>
<Assembly: Guid("00020813-0000-0000-C000-000000000046")>
<Assembly: PrimaryInteropAssembly(1, 9)>

Namespace Microsoft.Office.Interop.Excel

    <ComImport(), Guid("000208D5-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(GetType(ApplicationClass))>
    Public Interface Application
        <DispId(572)>
        ReadOnly Property Workbooks As Workbooks
        <DispId(302)>
        Sub Quit()
    End Interface

    <ComImport(), Guid("00024500-0000-0000-C000-000000000046")>
    Public Class ApplicationClass
    End Class

    <ComImport(), Guid("000208DB-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Workbooks
        <DispId(1923)>
        Function Open(Filename As String, <[Optional]> UpdateLinks As Object, <[Optional]> [ReadOnly] As Object) As _Workbook
    End Interface

    <ComImport(), Guid("000208DA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface _Workbook
        <DispId(485)>
        ReadOnly Property Sheets As Object
        <DispId(277)>
        Sub Close(<[Optional]> SaveChanges As Object)
    End Interface

    <ComImport(), Guid("000208D8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Worksheet
        <DispId(238)>
        ReadOnly Property Cells As Object
        <DispId(197)>
        ReadOnly Property Range(Cell1 As Object, <[Optional]> Cell2 As Object) As Object
    End Interface

End Namespace

// Stand-in for the MSHTML interop assembly (Microsoft.mshtml): the document members read after a sign-in page.

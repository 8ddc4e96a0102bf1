namespace InvoiceAI.Tests
{
}

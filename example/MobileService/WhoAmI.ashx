<%@ WebHandler Class="Example.WhoAmIHandler" %>

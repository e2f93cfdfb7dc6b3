/*
 * Carries the result of a class booking attempt: a status and an optional booking.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
namespace CloudServer.Services;
public class BookingOutcome
{
 public BookingOutcomeStatus Status{get;init;}
 public TenantClassBooking? Booking{get;init;}
}

/*
 * Declares Initial, a partial Entity Framework Core migration class with an empty public
 * constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace ElreRia.Infrastructure.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// The body is empty, so construction only runs the base Migration constructor.
        /// </summary>
        public Initial()
        {
        }
    }
}

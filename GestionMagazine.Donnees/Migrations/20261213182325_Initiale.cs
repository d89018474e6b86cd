/*
 * Creates the whole SQLite schema in Up and removes it in Down. Up first makes the tables with no
 * foreign keys (bareme_facilite, clients, connexions, fournisseurs, imports_postaux, parametres,
 * produits, utilisateurs). It then creates each table that holds a foreign key after the tables it
 * points at, and adds every index at the end. Amounts are long INTEGER, dates TEXT and flags
 * INTEGER. Links to a product, client or supplier mostly Restrict the delete (codes_barres
 * excepted), rows owned by a sale, purchase, import or payment Cascade, and paiements only loses
 * its VenteId through SetNull.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GestionMagazine.Donnees.Migrations
{
    /// <inheritdoc />
    public partial class Initiale : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row pairs an NbTranches value with a Majoration. The unique index on NbTranches
            // created below lets rows for 3 and 6 coexist but rejects a second row for 3. CreeLe
            // is required and has no database default, so every insert has to supply it.
            migrationBuilder.CreateTable(
                name: "bareme_facilite",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NbTranches = table.Column<int>(type: "INTEGER", nullable: false),
                    Majoration = table.Column<long>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // A primary key with the Sqlite:Autoincrement annotation becomes INTEGER
                    // PRIMARY KEY AUTOINCREMENT, so SQLite hands out increasing ids and never
                    // reuses the id of a deleted row. Every table here except parametres uses this
                    // pattern.
                    table.PrimaryKey("PK_bareme_facilite", x => x.Id);
                });

            // Only Nom, Passage and CreeLe are required; every other column is nullable. SQLite
            // does not enforce maxLength on TEXT columns, so the limits declared here are
            // metadata, and a longer value is stored as given.
            migrationBuilder.CreateTable(
                name: "clients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nom = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Prenom = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    NomAr = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    PrenomAr = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Nin = table.Column<string>(type: "TEXT", maxLength: 18, nullable: true),
                    Telephone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Adresse = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    NumeroCcp = table.Column<string>(type: "TEXT", maxLength: 12, nullable: true),
                    CleCcp = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    NumeroRib = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Passage = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_clients", x => x.Id);
                });

            // UtilisateurId is nullable and has no foreign key, so the schema accepts a row whose
            // UtilisateurId is null or names no existing user, and deleting a user leaves these
            // rows untouched. Succes and CompteBlocage are stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "connexions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Poste = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Motif = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Succes = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompteBlocage = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_connexions", x => x.Id);
                });

            // Mirrors the Fournisseur class. achats points here with Restrict, so a supplier
            // cannot be deleted while any purchase names it.
            migrationBuilder.CreateTable(
                name: "fournisseurs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nom = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Telephone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Adresse = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fournisseurs", x => x.Id);
                });

            // NbLignes, NbImportees and MontantTotal are all required. Deleting a row here
            // cascades to its imports_postaux_lignes but not to the paiements those lines point
            // at, because that foreign key runs from the line to the payment.
            migrationBuilder.CreateTable(
                name: "imports_postaux",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NomFichier = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    NbLignes = table.Column<int>(type: "INTEGER", nullable: false),
                    NbImportees = table.Column<int>(type: "INTEGER", nullable: false),
                    MontantTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_imports_postaux", x => x.Id);
                });

            // Keyed by the text Cle itself rather than by an autoincrement Id, so inserting an
            // existing Cle as a new row breaks the primary key. Valeur is nullable TEXT with no
            // declared length, so every setting is kept as a string.
            migrationBuilder.CreateTable(
                name: "parametres",
                columns: table => new
                {
                    Cle = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Valeur = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_parametres", x => x.Cle);
                });

            // The four price columns are long INTEGER and hold whole numbers only. QuantiteStock
            // and SeuilAlerte are plain INTEGER with no check constraint and no lower bound.
            // Reference is made unique below, while Nom is indexed without uniqueness.
            migrationBuilder.CreateTable(
                name: "produits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nom = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PrixAchat = table.Column<long>(type: "INTEGER", nullable: false),
                    PrixAchatMoyen = table.Column<long>(type: "INTEGER", nullable: false),
                    FraisMoyen = table.Column<long>(type: "INTEGER", nullable: false),
                    PrixVente = table.Column<long>(type: "INTEGER", nullable: false),
                    QuantiteStock = table.Column<int>(type: "INTEGER", nullable: false),
                    SeuilAlerte = table.Column<int>(type: "INTEGER", nullable: false),
                    Unite = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Actif = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting a product cascades to its codes_barres rows. It is refused while
                    // any mouvements_stock, vente_lignes or achat_lignes row still references the
                    // product, since those three links are Restrict.
                    table.PrimaryKey("PK_produits", x => x.Id);
                });

            // Email is made unique below. SQLite compares TEXT with its default binary collation,
            // so the same address in a different letter case counts as a different value.
            // CodeReinitEssais is a required int, so users with no pending CodeReinit still store
            // a number there.
            migrationBuilder.CreateTable(
                name: "utilisateurs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nom = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    MotDePasse = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Role = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Langue = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Actif = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DerniereConnexion = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifieLe = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Permissions = table.Column<string>(type: "TEXT", nullable: true),
                    CodeReinit = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    CodeReinitExpire = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CodeReinitEssais = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_utilisateurs", x => x.Id);
                });

            // ClientId is required, so every sale names a client. NbTranches, Majoration,
            // DatePremiereEcheance, DossierCcp and the Echec columns are nullable, while Apport is
            // a required long. Neither UtilisateurId nor EchecUtilisateurId has a foreign key.
            migrationBuilder.CreateTable(
                name: "ventes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Numero = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    DateVente = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TypeVente = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    Remise = table.Column<long>(type: "INTEGER", nullable: false),
                    MontantTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    NbTranches = table.Column<int>(type: "INTEGER", nullable: true),
                    Majoration = table.Column<long>(type: "INTEGER", nullable: true),
                    Apport = table.Column<long>(type: "INTEGER", nullable: false),
                    DatePremiereEcheance = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DossierCcp = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    EchecDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EchecMotif = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    EchecCommentaire = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    EchecUtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ventes", x => x.Id);
                    // Restrict: a client cannot be deleted while a sale references it. paiements
                    // links to clients the same way, so a client is removable only once neither
                    // table points at it.
                    table.ForeignKey(
                        name: "FK_ventes_clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Numero is made unique and DateAchat is indexed below. UtilisateurId again carries no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "achats",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Numero = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    DateAchat = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FournisseurId = table.Column<int>(type: "INTEGER", nullable: false),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    MontantTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_achats", x => x.Id);
                    table.ForeignKey(
                        name: "FK_achats_fournisseurs_FournisseurId",
                        column: x => x.FournisseurId,
                        principalTable: "fournisseurs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Lets a product have any number of codes. The unique index on Code below makes each
            // code belong to at most one product, so a lookup by Code returns zero or one row.
            migrationBuilder.CreateTable(
                name: "codes_barres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProduitId = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_codes_barres", x => x.Id);
                    // Cascade: this is the only product link that does not block deleting the
                    // product; the product's codes are removed with it.
                    table.ForeignKey(
                        name: "FK_codes_barres_produits_ProduitId",
                        column: x => x.ProduitId,
                        principalTable: "produits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SourceId and UtilisateurId have no foreign key, so the database does not check what
            // they point at. No separate ProduitId index is created, because the composite index
            // on ProduitId and CreeLe also serves lookups on ProduitId alone.
            migrationBuilder.CreateTable(
                name: "mouvements_stock",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProduitId = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Quantite = table.Column<int>(type: "INTEGER", nullable: false),
                    StockApres = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Commentaire = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_mouvements_stock", x => x.Id);
                    table.ForeignKey(
                        name: "FK_mouvements_stock_produits_ProduitId",
                        column: x => x.ProduitId,
                        principalTable: "produits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Numero here is an int, unlike the text Numero of ventes and achats. Under the unique
            // (VenteId, Numero) index, sale 7 can hold Numero 1, 2 and 3 and sale 8 can also hold
            // 1, but a second (7, 2) fails.
            migrationBuilder.CreateTable(
                name: "echeances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VenteId = table.Column<int>(type: "INTEGER", nullable: false),
                    Numero = table.Column<int>(type: "INTEGER", nullable: false),
                    DateEcheance = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Montant = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_echeances", x => x.Id);
                    // Cascade: deleting a sale deletes its echeances rows.
                    table.ForeignKey(
                        name: "FK_echeances_ventes_VenteId",
                        column: x => x.VenteId,
                        principalTable: "ventes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // VenteId is nullable, so a payment can be tied to a client alone. Deleting the sale
            // sets VenteId to null and keeps the payment. Deleting the client is refused while any
            // payment remains.
            migrationBuilder.CreateTable(
                name: "paiements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    VenteId = table.Column<int>(type: "INTEGER", nullable: true),
                    DatePaiement = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Montant = table.Column<long>(type: "INTEGER", nullable: false),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Commentaire = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    UtilisateurId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreeLe = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_paiements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_paiements_clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_paiements_ventes_VenteId",
                        column: x => x.VenteId,
                        principalTable: "ventes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each line stores its own PrixUnitaire, Remise, SousTotal, CoutUnitaire,
            // FraisUnitaire and Benefice as required longs, so later changes to the produits row
            // do not alter them. Only PrixComptant is nullable.
            migrationBuilder.CreateTable(
                name: "vente_lignes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VenteId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProduitId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantite = table.Column<int>(type: "INTEGER", nullable: false),
                    PrixUnitaire = table.Column<long>(type: "INTEGER", nullable: false),
                    PrixComptant = table.Column<long>(type: "INTEGER", nullable: true),
                    Remise = table.Column<long>(type: "INTEGER", nullable: false),
                    SousTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    CoutUnitaire = table.Column<long>(type: "INTEGER", nullable: false),
                    FraisUnitaire = table.Column<long>(type: "INTEGER", nullable: false),
                    Benefice = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vente_lignes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_vente_lignes_produits_ProduitId",
                        column: x => x.ProduitId,
                        principalTable: "produits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: lines go with their sale. Since echeances also cascades and
                    // paiements is SetNull, one sale delete touches three tables.
                    table.ForeignKey(
                        name: "FK_vente_lignes_ventes_VenteId",
                        column: x => x.VenteId,
                        principalTable: "ventes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Frais, PrixUnitaire, PrixVente and SousTotal are required long columns. The table is
            // created after both achats and produits, which it references.
            migrationBuilder.CreateTable(
                name: "achat_lignes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AchatId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProduitId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantite = table.Column<int>(type: "INTEGER", nullable: false),
                    PrixUnitaire = table.Column<long>(type: "INTEGER", nullable: false),
                    Frais = table.Column<long>(type: "INTEGER", nullable: false),
                    PrixVente = table.Column<long>(type: "INTEGER", nullable: false),
                    SousTotal = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_achat_lignes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_achat_lignes_achats_AchatId",
                        column: x => x.AchatId,
                        principalTable: "achats",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a product that appears in any purchase line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_achat_lignes_produits_ProduitId",
                        column: x => x.ProduitId,
                        principalTable: "produits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ImportId and PaiementId are both required, so every line belongs to one import and
            // one payment. CleUnique is unique across all imports, not per import, so a line whose
            // CleUnique is already stored is rejected whichever file it comes from.
            migrationBuilder.CreateTable(
                name: "imports_postaux_lignes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImportId = table.Column<int>(type: "INTEGER", nullable: false),
                    PaiementId = table.Column<int>(type: "INTEGER", nullable: false),
                    CleUnique = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Ccp = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Nom = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Montant = table.Column<long>(type: "INTEGER", nullable: false),
                    DateOperation = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_imports_postaux_lignes", x => x.Id);
                    // Deleting an import removes its lines but leaves the paiements rows they
                    // pointed at.
                    table.ForeignKey(
                        name: "FK_imports_postaux_lignes_imports_postaux_ImportId",
                        column: x => x.ImportId,
                        principalTable: "imports_postaux",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a payment removes the line pointing at it. Deleting a sale never
                    // reaches this table, since ventes only applies SetNull to paiements.
                    table.ForeignKey(
                        name: "FK_imports_postaux_lignes_paiements_PaiementId",
                        column: x => x.PaiementId,
                        principalTable: "paiements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign key columns by itself. These indexes let both child
            // lookups and the checks run when a parent row is deleted avoid a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_achat_lignes_AchatId",
                table: "achat_lignes",
                column: "AchatId");

            migrationBuilder.CreateIndex(
                name: "IX_achat_lignes_ProduitId",
                table: "achat_lignes",
                column: "ProduitId");

            // The SQLite provider writes DateTime as year-first TEXT, so string order follows time
            // order, and range filters on DateAchat can use this index.
            migrationBuilder.CreateIndex(
                name: "IX_achats_DateAchat",
                table: "achats",
                column: "DateAchat");

            migrationBuilder.CreateIndex(
                name: "IX_achats_FournisseurId",
                table: "achats",
                column: "FournisseurId");

            // Unique Numero: inserting a purchase with an existing Numero fails, and ventes gets
            // the same rule below.
            migrationBuilder.CreateIndex(
                name: "IX_achats_Numero",
                table: "achats",
                column: "Numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_bareme_facilite_NbTranches",
                table: "bareme_facilite",
                column: "NbTranches",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_clients_Nom",
                table: "clients",
                column: "Nom");

            // Non-unique and on a nullable column, so several clients may share a NumeroCcp value
            // or have none.
            migrationBuilder.CreateIndex(
                name: "IX_clients_NumeroCcp",
                table: "clients",
                column: "NumeroCcp");

            // Unique Code: the database rejects a second row with an existing code.
            migrationBuilder.CreateIndex(
                name: "IX_codes_barres_Code",
                table: "codes_barres",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_codes_barres_ProduitId",
                table: "codes_barres",
                column: "ProduitId");

            // A separate CreeLe index is needed for time-range queries over all rows, because the
            // composite index below leads with Email and cannot serve them.
            migrationBuilder.CreateIndex(
                name: "IX_connexions_CreeLe",
                table: "connexions",
                column: "CreeLe");

            // Serves filters on one Email, optionally narrowed or ordered by CreeLe, and also
            // queries on Email alone.
            migrationBuilder.CreateIndex(
                name: "IX_connexions_Email_CreeLe",
                table: "connexions",
                columns: new[] { "Email", "CreeLe" });

            migrationBuilder.CreateIndex(
                name: "IX_echeances_DateEcheance",
                table: "echeances",
                column: "DateEcheance");

            // The VenteId prefix of this unique index also covers the foreign key, so no separate
            // VenteId index is created.
            migrationBuilder.CreateIndex(
                name: "IX_echeances_VenteId_Numero",
                table: "echeances",
                columns: new[] { "VenteId", "Numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_imports_postaux_lignes_CleUnique",
                table: "imports_postaux_lignes",
                column: "CleUnique",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_imports_postaux_lignes_ImportId",
                table: "imports_postaux_lignes",
                column: "ImportId");

            migrationBuilder.CreateIndex(
                name: "IX_imports_postaux_lignes_PaiementId",
                table: "imports_postaux_lignes",
                column: "PaiementId");

            migrationBuilder.CreateIndex(
                name: "IX_mouvements_stock_CreeLe",
                table: "mouvements_stock",
                column: "CreeLe");

            // Returns one product's movements in time order, and also serves lookups and Restrict
            // checks on ProduitId alone.
            migrationBuilder.CreateIndex(
                name: "IX_mouvements_stock_ProduitId_CreeLe",
                table: "mouvements_stock",
                columns: new[] { "ProduitId", "CreeLe" });

            migrationBuilder.CreateIndex(
                name: "IX_paiements_ClientId",
                table: "paiements",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_paiements_DatePaiement",
                table: "paiements",
                column: "DatePaiement");

            // Lets the SetNull from ventes find the affected payments without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_paiements_VenteId",
                table: "paiements",
                column: "VenteId");

            migrationBuilder.CreateIndex(
                name: "IX_produits_Nom",
                table: "produits",
                column: "Nom");

            // Two products may share a Nom but not a Reference.
            migrationBuilder.CreateIndex(
                name: "IX_produits_Reference",
                table: "produits",
                column: "Reference",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_utilisateurs_Email",
                table: "utilisateurs",
                column: "Email",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_vente_lignes_ProduitId",
                table: "vente_lignes",
                column: "ProduitId");

            migrationBuilder.CreateIndex(
                name: "IX_vente_lignes_VenteId",
                table: "vente_lignes",
                column: "VenteId");

            // ClientId, DateVente, Numero and TypeVente each get an index. Only Numero is unique,
            // so many sales share each TypeVente value.
            migrationBuilder.CreateIndex(
                name: "IX_ventes_ClientId",
                table: "ventes",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_ventes_DateVente",
                table: "ventes",
                column: "DateVente");

            migrationBuilder.CreateIndex(
                name: "IX_ventes_Numero",
                table: "ventes",
                column: "Numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ventes_TypeVente",
                table: "ventes",
                column: "TypeVente");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in an order where no table is removed while a remaining table still has a
            // foreign key to it. achat_lignes goes first because it references both achats and
            // produits. Dropping a table also drops its indexes, so Down removes none separately.
            migrationBuilder.DropTable(
                name: "achat_lignes");

            migrationBuilder.DropTable(
                name: "bareme_facilite");

            migrationBuilder.DropTable(
                name: "codes_barres");

            migrationBuilder.DropTable(
                name: "connexions");

            migrationBuilder.DropTable(
                name: "echeances");

            migrationBuilder.DropTable(
                name: "imports_postaux_lignes");

            migrationBuilder.DropTable(
                name: "mouvements_stock");

            migrationBuilder.DropTable(
                name: "parametres");

            migrationBuilder.DropTable(
                name: "utilisateurs");

            migrationBuilder.DropTable(
                name: "vente_lignes");

            migrationBuilder.DropTable(
                name: "achats");

            migrationBuilder.DropTable(
                name: "imports_postaux");

            // paiements goes after imports_postaux_lignes, which references it, and before ventes
            // and clients, which it references.
            migrationBuilder.DropTable(
                name: "paiements");

            migrationBuilder.DropTable(
                name: "produits");

            migrationBuilder.DropTable(
                name: "fournisseurs");

            migrationBuilder.DropTable(
                name: "ventes");

            // clients goes last, after ventes and paiements, the two tables that reference it.
            migrationBuilder.DropTable(
                name: "clients");
        }
    }
}
